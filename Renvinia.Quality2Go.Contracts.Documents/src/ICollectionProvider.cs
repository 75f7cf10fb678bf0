using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using DynamicData;

namespace Renvinia.Quality2Go.Contracts.Documents;

/// <summary>
/// Provider that contains a list of collections and temporary syncing.
/// This enable a user to download a collection even thou they doesn't have publish rights towards the organization-
/// </summary>
public interface ICollectionProvider
{
    /// <summary>
    /// Change sets are keyed by collection id; firstLoad signals when the initial set is populated.
    /// </summary>
    IObservable<IChangeSet<ICollection, string>> ConnectAllCollections(out IObservable<Unit> firstLoad);

    IObservable<ICollection> ConnectCollection(string id);

    IObservable<IChangeSet<ICollection, string>> ConnectSyncedCollections(out IObservable<Unit> firstLoad);

    Task<IReadOnlyCollection<ICollection>> GetSyncedCollections();

    /// <summary>
    /// Replaces the whole synced set with the ids given.
    /// </summary>
    Task SetSyncedCollectionsAsync(IEnumerable<string> collectionsToSync);

    /// <summary>
    /// The updater receives the current synced ids and returns the new full set, so callers can add
    /// or remove without racing a separate read.
    /// </summary>
    Task UpdateSyncedCollectionsAsync(Func<IReadOnlyCollection<string>, IEnumerable<string>> collectionsToSyncUpdater);

    /// <summary>
    /// Same read-modify-write pattern as UpdateSyncedCollectionsAsync, applied to favorite
    /// collections.
    /// </summary>
    Task UpdateFavoriteCollectionsAsync(Func<IReadOnlyCollection<string>, IEnumerable<string>> collectionsToSyncUpdater);
}
