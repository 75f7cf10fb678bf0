/*
 * Contract for an in-memory set of favourites keyed by (type, id) pairs: a snapshot, a change-set
 * stream with a signal for its first load, a per-item flag stream, and updates either one at a
 * time or by a function mapping the current collection to the new one.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using DynamicData;
using Renvinia.Quality2Go.Contracts.Profile;

namespace Renvinia.Quality2Go.Modules.Profile
{
    /// <summary>Holds the user's favourites in memory; the syncers load and store them.</summary>
    public interface IFavoritesManager
    {
        IReadOnlyCollection<(FavoriteType type, string id)> Favorites { get; }

        IObservable<IChangeSet<(FavoriteType type, string id), (FavoriteType type, string id)>>
            ConnectFavorites(out IObservable<Unit> firstLoad);

        IObservable<bool> ConnectIsFavorite(FavoriteType type, string id);

        Task UpdateFavorite(FavoriteType type, string id, bool isFavorite);

        Task UpdateFavorites(
            Func<IReadOnlyCollection<(FavoriteType type, string id)>, IEnumerable<(FavoriteType type, string id)>>
                favoritesUpdater);
    }
}
