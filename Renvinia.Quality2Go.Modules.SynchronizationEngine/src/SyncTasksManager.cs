/*
 * Keeps the synced task documents in step with the user's tasks. Start subscribes to the profile's
 * task change sets, and HandleUpdatedTasks handles each set under the mutex. It updates a local
 * copy of all tasks, then tells the document provider which (DocumentId, DbFilePath) pairs to add
 * and which to drop. A handler on each coordinated sync waits for the same mutex, so it finishes
 * only after any change set in progress is handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Kernel;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Profile;
using System.Reactive.Disposables;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal class SyncTasksManager : IDisposable
    {
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly ISyncDocumentProvider _documentProvider;
        private readonly IProfileService _profileService;
        private readonly ISyncCoordinator _syncCoordinator;
        private readonly AsyncMutex _mutex = new AsyncMutex();
        /// <summary>
        /// Current tasks by key. They show whether a removed task's document is still used by
        /// another task, and are touched only under the mutex.
        /// </summary>
        private readonly Dictionary<string, ITask> _tasks = new Dictionary<string, ITask>();

        public SyncTasksManager(
            IProfileService profileService,
            ISyncDocumentProvider documentProvider,
            ISyncCoordinator syncCoordinator)
        {
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            _documentProvider = documentProvider ?? throw new ArgumentNullException(nameof(documentProvider));
            _syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));
        }

        public void Dispose() => _disposables.Dispose();

        public void Start()
        {
            _profileService.ConnectTasks(out _, true)
                           .DoAsync(
                                async cs =>
                                {
                                    using (await _mutex.AcquireAsync().ConfigureAwait(false))
                                    {
                                        await HandleUpdatedTasks(cs).ConfigureAwait(false);
                                    }
                                })
                           .Subscribe()
                           .DisposeWith(_disposables);

            _syncCoordinator.ConnectPerformSync(18, SyncReason.All, SyncReason.None, false, null, false)
                            .DoAsync(
                                async s =>
                                {
                                    // Both handles are released as soon as the mutex is obtained,
                                    // so this handler waits out any change set being handled.
                                    using (await s.WhenShouldStart().ConfigureAwait(false))
                                    using (await _mutex.AcquireAsync().ConfigureAwait(false))
                                    {
                                    }
                                })
                            .Subscribe()
                            .DisposeWith(_disposables);
        }

        private async Task HandleUpdatedTasks(IChangeSet<ITask, string> changeSet)
        {
            // Each added task contributes its document, even when another task already references
            // it.
            var documentsToAdd = changeSet.Where(c => c.Reason == ChangeReason.Add)
                                          .Select(c => (c.Current.DocumentId, c.Current.DbFilePath))
                                          .ToList();

            // A Remove drops the key. Every other reason only overwrites the stored task and adds
            // or drops no document.
            foreach (var c in changeSet)
            {
                if (c.Reason == ChangeReason.Remove)
                {
                    _tasks.Remove(c.Key);
                }
                else
                {
                    _tasks[c.Key] = c.Current;
                }
            }

            // This runs after the mirror is updated, so a document leaves only when no remaining
            // task references it. Example: t1 and t2 both point to (D, p); removing t1 keeps (D,
            // p), and removing t2 later drops it.
            var documentsToRemove = changeSet.Where(c => c.Reason == ChangeReason.Remove)
                                             .Select(c => (c.Current.DocumentId, c.Current.DbFilePath))
                                             .Where(d => !_tasks.Values.Any(t => (t.DocumentId, t.DbFilePath).Equals(d)))
                                             .ToList();

            // Removals are taken out of the provider's list first, then additions are appended.
            await _documentProvider
                 .UpdateSyncedDocumentsAsync(
                      sd => sd.Except(documentsToRemove).Concat(documentsToAdd),
                      DataModel.DocumentRelation.RELATION_TYPE_TASK).ConfigureAwait(false);
        }
    }
}
