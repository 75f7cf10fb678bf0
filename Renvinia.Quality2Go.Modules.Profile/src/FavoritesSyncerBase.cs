using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Profile;

namespace Renvinia.Quality2Go.Modules.Profile
{
    /// <summary>Base class for classes that need access to favorites settings.</summary>
    internal abstract class FavoritesSyncerBase : IDisposable
    {
        private readonly IFavoritesManager _favoritesManager;
        private readonly AsyncMutex _mutex = new();
        protected CompositeDisposable Disposables { get; } = new();

        private ImmutableList<(FavoriteType type, string id)> _currentFavorites =
            ImmutableList<(FavoriteType type, string id)>.Empty;

        /// <summary>
        ///     Gets a value indicating after how long the UI updates are performed. The default is one second and
        ///     there should be very little reasons to change this value. For tests it could be useful to set it to
        ///     a very low value.
        /// </summary>
        public virtual TimeSpan UpdateDelay { get; } = TimeSpan.FromSeconds(1);

        protected FavoritesSyncerBase(IFavoritesManager favoritesManager)
        {
            _favoritesManager = favoritesManager;
        }

        /// <summary>
        /// Ends the favorites subscription; calling Start again after this adds to a disposed
        /// CompositeDisposable.
        /// </summary>
        public virtual void Dispose()
        {
            Disposables.Dispose();
        }

        /// <summary>
        /// Only the last snapshot within UpdateDelay is delivered, e.g. three edits 200 ms apart
        /// give one callback about one second after the last edit. The returned task completes at
        /// once; delivery happens later on the throttle scheduler.
        /// </summary>
        public virtual Task StartAsync()
        {
            // subscribe to changes in the list of all favorites types and add their favorite IDs
            _favoritesManager
                .ConnectFavorites(out _)
                .ToCollection()
                .Throttle(UpdateDelay) // throttle changes in the list of favorite items
                .DoAsync( // call this when the list of favorite items has changed
                    fs => RaiseFavoritesUpdated(fs.ToImmutableList())
                )
                // A failed handler (e.g. a request refused while sync is prevented) drops that
                // change only; the list is connected again instead of ending the subscription.
                .Retry()
                .Subscribe()
                .DisposeWith(Disposables);

            return Task.CompletedTask;
        }

        protected virtual Task OnFavoriteAdded((FavoriteType type, string id) favorite)
            => Task.CompletedTask;

        protected virtual Task OnFavoriteRemoved((FavoriteType type, string id) favorite)
            => Task.CompletedTask;

        protected virtual Task OnFavoritesUpdated(
            IReadOnlyCollection<(FavoriteType type, string id)> favorites
        ) => Task.CompletedTask;

        /// <summary>
        ///     Handles updating the list of favorite items. This method also provides synchronization
        ///     for these operations to the internal list of current favorite items.
        /// </summary>
        protected Task UpdateFavorites(
            Func<IReadOnlyCollection<(FavoriteType type, string id)>, IEnumerable<(FavoriteType type, string id)>>
                favoritesUpdater)
        {
            return _favoritesManager.UpdateFavorites(
                currentFavorites =>
                {
                    // Acquired synchronously because the updater delegate cannot await; it blocks
                    // the Task.Run thread of the manager.
                    using var _ = _mutex.Acquire();

                    // Stored under the same mutex used by RaiseFavoritesUpdated, so a snapshot
                    // arriving meanwhile is compared against this new list and not an older one.
                    _currentFavorites = favoritesUpdater(currentFavorites).ToImmutableList();

                    return _currentFavorites;
                }
            );
        }

        /// <summary>
        ///     Handles receiving the favorites updated event. This method provides synchronization for these
        ///     operations to the internal list of current favorite items.
        /// </summary>
        private async Task RaiseFavoritesUpdated(ImmutableList<(FavoriteType type, string id)> favorites)
        {
            using var _ = await _mutex.AcquireAsync().ConfigureAwait(false);

            // Set difference against the last applied list; with Except, duplicates collapse, so
            // each changed favorite is reported once even if it appears twice in either list.
            var favoritesToBeAdded = favorites
                .Except(_currentFavorites)
                .ToImmutableList();

            var favoritesToBeRemoved = _currentFavorites
                .Except(favorites)
                .ToImmutableList();

            // A throttled snapshot that matches what UpdateFavorites already stored yields no
            // callbacks, so local edits are not echoed back to subclasses.
            if (!favoritesToBeAdded.Any() && !favoritesToBeRemoved.Any())
            {
                // stop the process when there isn't any changes in the list of items
                return;
            }

            // updates the list of current favorite items
            _currentFavorites = favorites;

            // calls favorite deletion process
            foreach (var fav in favoritesToBeRemoved)
            {
                // Removals run before additions and each handler is awaited in turn while the
                // mutex is held, so handlers never overlap and a further snapshot waits until all
                // of them finish.
                await OnFavoriteRemoved(fav).ConfigureAwait(false);
            }

            // calls favorite addition process
            foreach (var fav in favoritesToBeAdded)
            {
                await OnFavoriteAdded(fav).ConfigureAwait(false);
            }

            // calls favorites updated process
            await OnFavoritesUpdated(favorites).ConfigureAwait(false);
        }
    }
}
