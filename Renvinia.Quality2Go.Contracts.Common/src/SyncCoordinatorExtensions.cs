/*
 * Helpers over ISyncCoordinator: a filtered way to take part in syncs, a wrapper that drops sync
 * requests while a sync is under way, and a fire-and-forget request. ConnectPerformSync marks
 * unwanted syncs complete at once and passes on only those whose reason passes the include and
 * exclude filter. IgnoreSyncRequestsWhileSyncing builds on it as an observe-only participant and
 * tracks whether a run is active. The wrapper forwards every other member to the wrapped
 * coordinator.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Reactive.Disposables;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    using Renvinia.Quality2Go.Common.Helpers;

    public static partial class SyncCoordinatorExtensions
    {
        /// <param name="include">Covering (OR) reasons: SyncReasons.Ui | SyncReasons.CollectionChanged</param>
        /// <param name="exclude">Covering (OR) reasons: SyncReasons.Ui | SyncReasons.CollectionChanged</param>
        public static IObservable<Sync> ConnectPerformSync(this ISyncCoordinator syncCoordinator, int order = 0,
            SyncReason include = SyncReason.All, SyncReason exclude = SyncReason.None,
            bool observeOnly = false, string? tag = null, bool ignoreForProgressCalculation = false,
            [CallerFilePath] string callerFilePath = null!, [CallerMemberName] string callerMemberName = null!, [CallerLineNumber] int callerLineNumber = 0)
        {
            if (syncCoordinator == null) throw new ArgumentNullException(nameof(syncCoordinator));

            return syncCoordinator.ConnectPerformSync(order, tag ?? CreateTag(callerFilePath, callerMemberName, callerLineNumber), ignoreForProgressCalculation).Select(sync =>
            {
                // Observe-only participants complete at once but still receive a matching sync;
                // the repeat MarkComplete below is ignored by Sync.
                if (observeOnly)
                    sync.MarkComplete();

                // Syncs that fail the filter are marked complete here and never emitted.
                if (sync.Reason.Filter(include, exclude))
                    return Observable.Return(sync);

                sync.MarkComplete();
                // Never emits nothing for a skipped sync. Switch drops the previous inner stream
                // whenever a new sync arrives.
                return Observable.Never<Sync>();
            }).Switch();

            string CreateTag(string callerFilePath, string callerMemberName, int callerLineNumber)
            {
                // Splitting on both slash kinds handles Windows and Unix paths alike. A blank path
                // is left as is, which gives a tag such as ".Member:0".
                if (!String.IsNullOrWhiteSpace(callerFilePath))
                    callerFilePath = Path.GetFileNameWithoutExtension(callerFilePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Last());

                return $"{callerFilePath}.{callerMemberName}:{callerLineNumber}";
            }
        }

        /// <param name="include">Covering (OR) reasons: SyncReasons.Ui | SyncReasons.CollectionChanged</param>
        /// <param name="exclude">Covering (OR) reasons: SyncReasons.Ui | SyncReasons.CollectionChanged</param>
        public static IDisposableSyncCoordinator IgnoreSyncRequestsWhileSyncing(
            this ISyncCoordinator syncCoordinator,
            int order, SyncReason include = SyncReason.All, SyncReason exclude = SyncReason.None,
            [CallerFilePath]string callerFilePath = null!, [CallerMemberName]string callerMemberName = null!, [CallerLineNumber]int callerLineNumber = 0)
        {
            // Joins as an observe-only participant that is left out of progress, so it does not
            // hold up or weigh on a sync. Dispose the result to stop tracking.
            return new IgnoreSyncRequestsWhileSyncingDisposableSyncCoordinator(
                syncCoordinator,
                syncCoordinator.ConnectPerformSync(order, include, exclude, true, ignoreForProgressCalculation: true,
                    callerFilePath: callerFilePath, callerMemberName: callerMemberName, callerLineNumber: callerLineNumber));
        }

        public static void RequestSync(this ISyncCoordinator syncCoordinator, SyncReason reason)
        {
            if (syncCoordinator == null) throw new ArgumentNullException(nameof(syncCoordinator));

            // The task is not awaited; Silence is applied to it, and the call returns at once.
            syncCoordinator.RequestSyncAsync(reason).Silence();
        }

        class IgnoreSyncRequestsWhileSyncingDisposableSyncCoordinator : IDisposableSyncCoordinator
        {
            readonly ISyncCoordinator _wrapee;
            readonly SerialDisposable _disposable = new SerialDisposable();
            /// <summary>
            /// Raised when a sync is delivered and lowered when the stream emits the value derived
            /// from that sync's start task.
            /// </summary>
            bool _isSyncing;

            public IgnoreSyncRequestsWhileSyncingDisposableSyncCoordinator(ISyncCoordinator wrapee, IObservable<Sync> performSync)
            {
                this._wrapee = wrapee ?? throw new ArgumentNullException(nameof(wrapee));
                if (performSync == null) throw new ArgumentNullException(nameof(performSync));

                this._disposable.Disposable = performSync.Do(_ => { this._isSyncing = true; })
                    .SelectAndSwitch(s => s.WhenShouldStart())
                    .Do(_ => { this._isSyncing = false; })
                    .Subscribe();
            }

            /// <inheritdoc />
            public IObservable<Sync> ConnectPerformSync(int order, string? tag, bool ignoreForProgressCalculation = false) => this._wrapee.ConnectPerformSync(order, tag, ignoreForProgressCalculation: ignoreForProgressCalculation);

            /// <inheritdoc />
            public IObservable<bool> ConnectPreventionChanged() => this._wrapee.ConnectPreventionChanged();

            /// <inheritdoc />
            public IObservable<IProgressInfo> ConnectProgressChanged() => this._wrapee.ConnectProgressChanged();

            /// <inheritdoc />
            public void Dispose() => this._disposable.Dispose();

            public IReadOnlyCollection<string> GetPreventionReasons() => this._wrapee.GetPreventionReasons();

            /// <inheritdoc />
            public IDisposable Prevent(string reason) => this._wrapee.Prevent(reason);

            /// <inheritdoc />
            public bool IsPrevented => this._wrapee.IsPrevented;

            /// <inheritdoc />
            public DateTime LastSyncTime => this._wrapee.LastSyncTime;

            /// <inheritdoc />
            public ProgressStatus Status => this._wrapee.Status;

            /// <inheritdoc />
            public Task RequestSyncAsync(SyncReason reason)
            {
                // While a sync is running, requests are dropped and reported as done through an
                // already completed task.
                if (this._isSyncing) 
                    return Task.CompletedTask;

                return this._wrapee.RequestSyncAsync(reason);
            }
        }
    }
}
