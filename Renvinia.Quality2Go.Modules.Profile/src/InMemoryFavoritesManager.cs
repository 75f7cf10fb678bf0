/*
 * Keeps favorites as (type, id) pairs in an in-memory DynamicData cache keyed by the pair itself.
 * Writers pass a function from the current list to the wanted list; the manager diffs the two and
 * applies removals and additions in one edit. Readers observe the cache as change sets or as a
 * per-pair boolean stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DynamicData;
using Renvinia.Quality2Go.Contracts.Profile;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Profile
{
    internal class InMemoryFavoritesManager : IFavoritesManager
    {
        private readonly ILogger _logger;

        /// <summary>
        /// The key is the tuple itself, so a pair is stored at most once and adding it again
        /// updates the entry rather than duplicating it.
        /// </summary>
        private readonly SourceCache<(FavoriteType type, string id), (FavoriteType type, string id)> _favorites =
            new(f => f);

        public IReadOnlyCollection<(FavoriteType type, string id)> Favorites =>
            _favorites.Items.ToImmutableList();

        public InMemoryFavoritesManager(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public IObservable<IChangeSet<(FavoriteType type, string id), (FavoriteType type, string id)>>
            ConnectFavorites(out IObservable<Unit> firstLoad)
        {
            var fl = new Subject<Unit>();
            firstLoad = fl;

            // firstLoad completes here for an empty cache, or on the first non-empty change set,
            // which is the initial snapshot Connect emits for existing items; a completed Subject
            // still signals completion to later subscribers.
            if (_favorites.Count == 0)
            {
                fl.OnCompleted(); // no favorites stored
            }

            return _favorites.Connect()
                .Do(
                    v =>
                    {
                        if (v.Any())
                            fl.OnCompleted();
                        // load from storage completed
                    },
                    fl.OnError, // error
                    fl.OnCompleted // favorites storage is closed
                );
        }

        public IObservable<bool> ConnectIsFavorite(FavoriteType type, string id)
        {
            // Starts with the current membership, then re-checks it on every change to that pair;
            // DistinctUntilChanged turns true, true, false into true, false.
            return
                Observable.Return(_favorites.Items.Contains((type, id)))
                    .Concat(
                        _favorites.Connect(f => f.type == type && f.id == id, true).Select(_ =>
                            _favorites.Items.Contains((type, id))
                        )
                    )
                    .DistinctUntilChanged();
        }

        public Task UpdateFavorite(FavoriteType type, string id, bool isFavorite)
        {
            // Appending a pair that is already present is harmless because UpdateFavorites
            // de-duplicates the result.
            return UpdateFavorites(
                currentFavorites => isFavorite
                    ? currentFavorites.Append((type, id))
                    : currentFavorites.Except(new[] {(type, id)})
            );
        }

        public Task UpdateFavorites(
            Func<IReadOnlyCollection<(FavoriteType type, string id)>, IEnumerable<(FavoriteType type, string id)>>
                favoritesUpdater
        )
        {
            if (favoritesUpdater is null)
                throw new ArgumentNullException(nameof(favoritesUpdater));

            return Task.Run(() =>
            {
                var currentFavorites = _favorites.Items.ToImmutableList();

                var newFavorites = favoritesUpdater(currentFavorites).Distinct();

                // Example: current {A, B} and an updater result of {B, C, C} give toAdd {C} and
                // toRemove {A}.
                var toAdd = newFavorites.Except(currentFavorites).ToList();
                var toRemove = currentFavorites.Except(newFavorites).ToList();

                // A single Edit means subscribers receive the removals and additions together in
                // one change set.
                _favorites.Edit(
                    u =>
                    {
                        if (toRemove.Any())
                            u.RemoveKeys(toRemove);

                        if (toAdd.Any())
                            u.AddOrUpdate(toAdd);
                    }
                );

                _logger.Information("Added {Added} and removed {Removed} favorites.", toAdd.Count, toRemove.Count);
            });
        }
    }
}
