/*
 * Keeps the locally synced documents and favorite collections in step with the user's favorites.
 * Start subscribes to favorite change sets from the profile service. Under an async mutex, it
 * turns each set's adds and removes into one update of the document provider, then one of the
 * collection provider. A second subscription to the sync coordinator only takes the same mutex, so
 * that sync step cannot finish while a favorites update is running. Dispose ends both
 * subscriptions.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using DynamicData;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Profile;
using Serilog;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal class SyncFavoritesManager : IDisposable
    {
        private readonly ICollectionProvider _collectionProvider;

        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly ISyncDocumentProvider _documentProvider;
        /// <summary>
        /// Shared by both subscriptions in Start; a change set is applied only after the previous
        /// one has finished.
        /// </summary>
        private readonly AsyncMutex _mutex = new AsyncMutex();
        private readonly IProfileService _profileService;

        private readonly ILogger _logger;
        private readonly ISyncCoordinator _syncCoordinator;

        public SyncFavoritesManager(ILogger logger, IProfileService profileService, ISyncDocumentProvider documentProvider,
            ICollectionProvider collectionProvider, ISyncCoordinator syncCoordinator)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            _documentProvider = documentProvider ?? throw new ArgumentNullException(nameof(documentProvider));
            _collectionProvider = collectionProvider ?? throw new ArgumentNullException(nameof(collectionProvider));
            _syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }

        public void Start()
        {
            _profileService.ConnectFavorites(out _)
                .DoAsync(async cs =>
                {
                    // Held for the whole update so two change sets never rewrite the synced lists
                    // at once.
                    using var _ = await _mutex.AcquireAsync().ConfigureAwait(false);
                    await HandleUpdatedFavorites(cs).ConfigureAwait(false);
                })
                .Subscribe()
                .DisposeWith(_disposables);

            _syncCoordinator.ConnectPerformSync(18)
                .DoAsync(async s =>
                {
                    // The value from WhenShouldStart stays held until the mutex has been acquired
                    // and released, so this step ends only after any favorites update in flight.
                    using var __ = await s.WhenShouldStart().ConfigureAwait(false);
                    using var _ = await _mutex.AcquireAsync().ConfigureAwait(false);
                    // Don't need to do anything at this time
                })
                .Subscribe()
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Only Add and Remove changes count, so other reasons such as Update or Refresh are
        /// ignored. The four queries are deferred and run when the providers invoke the lambdas.
        /// </summary>
        private async Task HandleUpdatedFavorites(IChangeSet<(FavoriteType Type, string Token), (FavoriteType Type, string Token)> changeSet)
        {
            _logger.Information("Handling changes to favourites {changeSet}", changeSet);

            // Documents are matched as (token, null) pairs, so a removal drops only an entry whose
            // second value is null.
            var documentsToAdd = changeSet
                .Where(c => c.Reason == ChangeReason.Add && c.Current.Type == FavoriteType.Document)
                .Select(c => (c.Current.Token, (string) null));
            var documentsToRemove = changeSet
                .Where(c => c.Reason == ChangeReason.Remove && c.Current.Type == FavoriteType.Document)
                .Select(c => (c.Current.Token, (string) null));
            var collectionsToAdd = changeSet
                .Where(c => c.Reason == ChangeReason.Add && c.Current.Type == FavoriteType.Collection)
                .Select(c => c.Current.Token);
            var collectionsToRemove = changeSet
                .Where(c => c.Reason == ChangeReason.Remove && c.Current.Type == FavoriteType.Collection)
                .Select(c => c.Current.Token);

            // The new list is the current one minus removed tokens, plus added ones. Except also
            // drops duplicates from the current list, e.g. [a, a, b] minus [b] plus [c] gives [a,
            // c].
            await _documentProvider.UpdateSyncedDocumentsAsync(sd => sd
                    .Except(documentsToRemove)
                    .Concat(documentsToAdd), DataModel.DocumentRelation.RELATION_TYPE_SELF)
                .ConfigureAwait(false);

            // Same rule for collections, run after the document update completes.
            await _collectionProvider.UpdateFavoriteCollectionsAsync(sc => sc
                .Except(collectionsToRemove)
                .Concat(collectionsToAdd))
                .ConfigureAwait(false);
        }
    }
}
