/*
 * Runs batched synchronisation passes. Callers queue a reason and get a task back. Queued requests
 * wait in a buffer that is flushed on each interval tick while no prevention token is held, or
 * once on dispose. Each flushed batch ORs its reasons together and runs PerformSyncAsync with all
 * the batch's completion sources. That method gives a Sync to every connected handler and starts
 * the handlers group by group in ascending order. It folds their progress streams into one
 * progress subject and then completes, faults or cancels every waiting task. Prevention tokens
 * live in a keyed cache that both gates flushing and reports why syncing is blocked.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Common
{
    public class DefaultSyncCoordinator : ISyncCoordinator
    {
        /// <summary>
        /// Cancelled on dispose; it ends the post-connect delay, the progress waits and the group
        /// waits in PerformSyncAsync.
        /// </summary>
        private readonly CancellationToken _cancelledWhenDisposed;
        private readonly ILogger _logger;
        /// <summary>
        /// Entry point of the buffer pipeline; each item pairs a requested reason with the
        /// completion source whose task RequestSyncAsync returned.
        /// </summary>
        private readonly IObserver<(SyncReason, TaskCompletionSource<Unit>)> _performSyncObserver;
        private readonly IScopedPreferences _preferences;

        public DefaultSyncCoordinator(ILogger logger, IPreferences preferences, TimeSpan? performSyncDelay = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _preferences = (preferences ?? throw new ArgumentNullException(nameof(preferences))).WithSharedName("DefaultSyncCoordinator");
            // Field initializers run before this body, so _disposables and _progressUpdater
            // already exist although they are declared further down.
            _progressUpdater.DisposeWith(_disposables);

            _cancelledWhenDisposed = CreateCancellationTokenWhenDisposed();
            _performSyncObserver = CreatePerformSyncObserver();

            CancellationToken CreateCancellationTokenWhenDisposed()
            {
                var cancelledWhenDisposed = new CancellationTokenSource();
                // The source is cancelled rather than disposed, so the token stays readable after
                // disposal.
                Disposable.Create(() => cancelledWhenDisposed.Cancel()).DisposeWith(_disposables);
                return cancelledWhenDisposed.Token;
            }

            IObserver<(SyncReason, TaskCompletionSource<Unit>)> CreatePerformSyncObserver()
            {
                var performSyncSubject = new Subject<(SyncReason, TaskCompletionSource<Unit>)>().DisposeWith(_disposables);
                // Empty buffers are dropped. For a non-empty one, requests for reasons A and B
                // inside one window become a single run with reason A|B and two completion
                // sources.
                CreatePerformSyncDelayObservable(performSyncSubject)
                        .Where(b => b.Count > 0)
                        .Select(b => b.Aggregate(
                            (reason: SyncReason.None, onComplete: ImmutableList<TaskCompletionSource<Unit>>.Empty),
                            (a, r) => (a.reason | r.Item1, a.onComplete.Add(r.Item2))))
                        .DoAsync(p => PerformSyncAsync(p.reason, p.onComplete))
                        .Subscribe()
                        .DisposeWith(_disposables);

                IObservable<IList<T>> CreatePerformSyncDelayObservable<T>(IObservable<T> observable)
                {
                    // Defaults to one second; a zero or negative value is raised to one
                    // millisecond so the interval stays positive.
                    var delay = performSyncDelay ?? TimeSpan.FromSeconds(1);
                    if (delay <= TimeSpan.Zero) delay = TimeSpan.FromMilliseconds(1);

                    // On dispose this emits once, flushing whatever is buffered. PerformSyncAsync
                    // then sees the disposed state and cancels those tasks instead of leaving them
                    // pending.
                    var drainOnDispose = new Subject<Unit>();
                    Disposable
                            .Create(
                                () =>
                                {
                                    drainOnDispose.OnNext(Unit.Default);
                                    drainOnDispose.OnCompleted();
                                })
                            .DisposeWith(_disposables);

                    // A buffer closes whenever the latest tick and prevention state combine to
                    // "allowed". Dropping the last prevention therefore flushes at once, without
                    // waiting for the next tick, once both sources have produced a value. While
                    // prevented, requests just accumulate.
                    var doneDraining = Observable
                            .Merge(
                                Observable
                                        .CombineLatest(Observable.Interval(delay), _syncPrevented.CountChanged.Select(c => c == 0), (a, syncAllowed) => syncAllowed)
                                        .Where(syncAllowed => syncAllowed)
                                        .Select(t => Unit.Default),
                                drainOnDispose);

                    return observable.Buffer(doneDraining);
                }

                return performSyncSubject;
            }
        }

        /// <summary>
        /// Exposes a syncer's progress subject to its handler. Dispose and OnCompleted both
        /// complete that stream, which is what lets its group and the overall sync finish.
        /// </summary>
        private class WrappingSyncProgressReporter : ISyncProgressReporter
        {
            private readonly IObserver<ProgressInfo> _wrapee;

            public WrappingSyncProgressReporter(IObserver<ProgressInfo> subject)
            {
                _wrapee = subject ?? throw new ArgumentNullException(nameof(subject));
            }

            public void Dispose() => _wrapee.OnCompleted();

            public void OnCompleted() => _wrapee.OnCompleted();

            public void OnError(Exception error) => _wrapee.OnError(error);

            public void OnNext(ProgressInfo value) => _wrapee.OnNext(value);
        }

        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Seeded with an empty success, so Status and new subscribers have a value before any sync
        /// has run.
        /// </summary>
        private readonly BehaviorSubject<IProgressInfo> _progressUpdater = new BehaviorSubject<IProgressInfo>(ProgressInfo.Success(""));
        /// <summary>
        /// Keyed by a fresh Guid per Prevent call, so equal reasons can coexist and each handle
        /// removes only its own entry.
        /// </summary>
        private readonly SourceCache<(Guid, string), Guid> _syncPrevented = new SourceCache<(Guid, string), Guid>(p => p.Item1);
        /// <summary>
        /// Replaced atomically as immutable lists, so a running sync enumerates a stable snapshot
        /// while handlers subscribe or unsubscribe.
        /// </summary>
        private ImmutableList<(int, IObserver<Sync>, string, bool)> _performSyncHandlers = ImmutableList<(int, IObserver<Sync>, string, bool)>.Empty;

        public bool IsPrevented => _syncPrevented.Count > 0;

        public ProgressStatus Status => _progressUpdater.Value.Status;

        public DateTime LastSyncTime
        {
            // Returns default(DateTime) when no sync has ever been recorded.
            get => _preferences.GetDateTime("LastSyncTime", default(DateTime));
            private set => _preferences.Set("LastSyncTime", value);
        }

        public IObservable<Sync> ConnectPerformSync(int order, string tag, bool ignoreForProgressCalculation = false)
        {
            // Each connection blocks syncing for two seconds so handlers connecting together join
            // the same run. The continuation runs even when the delay is cancelled by dispose, so
            // the block is still released.
            var delay = Prevent("SyncerConnected(" + tag + ")");
            Task
                    .Delay(TimeSpan.FromSeconds(2), _cancelledWhenDisposed)
                    .ContinueWith(_ => delay.Dispose(), TaskContinuationOptions.ExecuteSynchronously)
                    .LogErrorsAndSilence(_logger, "Exception waiting for delay");

            return Observable
                    .Create<Sync>(
                        o =>
                        {
                            // Registration happens per subscription, not per call, and the handler
                            // is removed again when that subscription is disposed.
                            var syncer = (order, onPerformSyncObserver: o, tag, ignoreForProgressCalculation);
                            ImmutableInterlocked.Update(ref _performSyncHandlers, l => l.Add(syncer));
                            return Disposable.Create(() => ImmutableInterlocked.Update(ref _performSyncHandlers, l => l.Remove(syncer)));
                        });
        }

        public IObservable<bool> ConnectPreventionChanged()
        {
            return _syncPrevented.CountChanged.Select(c => c > 0);
        }

        public IObservable<IProgressInfo> ConnectProgressChanged()
        {
            // Being a BehaviorSubject, it replays the current state to each new subscriber.
            return _progressUpdater;
        }

        public void Dispose() { _disposables.Dispose(); }

        public IReadOnlyCollection<string> GetPreventionReasons()
        {
            // A snapshot of the current reasons; duplicates appear when the same reason was given
            // more than once.
            return _syncPrevented.Items.Select(i => i.Item2).ToImmutableList();
        }

        public IDisposable Prevent(string reason)
        {
            // Whitespace-only reasons are rejected too, with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentNullException(nameof(reason));

            _logger.Information("Preventing sync because: {Reason}", reason);

            var key = Guid.NewGuid();
            _syncPrevented.AddOrUpdate((key, reason));
            return Disposable.Create(
                () => { _syncPrevented.RemoveKey(key); });
        }

        public Task RequestSyncAsync(SyncReason reason)
        {
            // None is never queued; its task is already completed.
            if (reason == SyncReason.None) return Task.CompletedTask;

            if (IsPrevented) _logger.Information("Sync has been requested because {SyncReason}, but is currently prevented because {PreventionReasons}.", reason, GetPreventionReasons());
            else _logger.Information("Sync has been requested because {SyncReason}.", reason);

            // Resolves when the batch containing this request finishes: success, the sync's
            // exception, or cancellation on dispose.
            var tcs = new TaskCompletionSource<Unit>();
            _performSyncObserver.OnNext((reason, tcs));
            return tcs.Task;
        }

        private async Task PerformSyncAsync(SyncReason reason, IReadOnlyCollection<TaskCompletionSource<Unit>> onComplete)
        {
            // Cancel all requests when this is disposed...
            if (_disposables.IsDisposed)
            {
                _logger.Information("Cancelling outstanding sync requests due to coordinator being disposed...");
                Cancel(onComplete);
                return;
            }

            try
            {
                _logger.Information("Performing sync because {SyncReason}", reason);
                _progressUpdater.OnNext(new ProgressInfo(ProgressStatus.Running, 0, "Starting..."));
                var syncers = new List<(int, Action, IObservable<ProgressInfo>, string, bool)>();
                foreach ((int order, IObserver<Sync> performSyncObserver, string tag, bool doNotCountInProgress) in _performSyncHandlers)
                {
                    // Keeps the latest report. The composite, failure tracker and group merge each
                    // subscribe separately, possibly after the handler has already reported.
                    var reportProgressSubject = new ReplaySubject<ProgressInfo>(1);
                    var tcsStart = new TaskCompletionSource<ISyncProgressReporter>();
                    // The handler's start task is completed only when its group is started,
                    // through the action added below.
                    var sync = new Sync(reason, tcsStart.Task);
                    syncers.Add(
                        (
                            order,
                            () => tcsStart.TrySetResult(new WrappingSyncProgressReporter(reportProgressSubject)),
                            // NOTE: always publish "syncing" at the beginning so that syncers of different "types" can be grouped
                            // in the CompositeProgressInfo.
                            reportProgressSubject
                                    // Ensures each syncer adds 0/null progress info if they don't currently publish anything...
                                    .DefaultIfEmpty(ProgressInfo.Success(""))
                                    .Prepend(new ProgressInfo(ProgressStatus.Running, 0, ""))
                                    .Select(pi => doNotCountInProgress ? ProgressInfo.Ignore : pi),
                            tag,
                            doNotCountInProgress));
                    // Every handler receives its Sync before any group starts, but must wait on
                    // the start task before doing work.
                    performSyncObserver.OnNext(sync);
                }

                // Emits a CompositeProgressInfo on every change and finishes when all syncer
                // streams complete. Cancellation on dispose is swallowed here and handled by the
                // group waits.
                var syncComplete = syncers.Any()
                        ? syncers.Select(p => p.Item3).CombineLatest(p => new CompositeProgressInfo(p))
                                .Do(v => _progressUpdater.OnNext(v))
                                .WhenCompleted()
                                .WithCancellation(_cancelledWhenDisposed).IgnoreCancellationExceptions()
                        : Task.CompletedTask;
                var failedSyncers = ImmutableList<ProgressInfo>.Empty;
                // Keeps the latest failed entries. Because each stream starts with a prepended
                // Running value, CombineLatest emits immediately instead of waiting for every
                // syncer.
                using var failedSyncersSubscription = syncers.Select(s => s.Item3).CombineLatest(ps => ps.Where(p => p.Status == ProgressStatus.Failed)).Subscribe(fs => failedSyncers = fs.ToImmutableList());

                // Handlers with orders 2, 1, 1 run as two groups. Both order-1 handlers start
                // together, and order 2 starts only after both of their streams complete.
                foreach (var syncerGroup in syncers.GroupBy(p => p.Item1).OrderBy(g => g.Key))
                {
                    _logger.Information("Starting sync group {Order} containing {SyncerCount} syncers ({Syncers}).", syncerGroup.Key, syncerGroup.Count(), syncerGroup.Select(s => s.Item4));
                    foreach ((int _, Action start, IObservable<ProgressInfo> _, string tag, bool _) in syncerGroup)
                    {
                        _logger.Debug("Starting syncer tagged with {Tag}.", tag);
                        start();
                    }

                    // Completes when every stream of the group completes. It faults if one errors
                    // and is cancelled on dispose.
                    var task = syncerGroup.Select(p => p.Item3).Merge<ProgressInfo>().Log(_logger).ToTask(_cancelledWhenDisposed);
                    // An OperationCanceledException while not disposed is treated as the 30-second
                    // wait elapsing. It is logged and the same task is awaited again; syncers are
                    // never stopped.
                    while (!task.IsCompleted)
                    {
                        try { await task.WithTimeout(TimeSpan.FromSeconds(30)).ConfigureAwait(false); }
                        catch (OperationCanceledException) when (!_cancelledWhenDisposed.IsCancellationRequested)
                        {
                            _logger.Information(
                                "Still waiting for sync group {Order} containing {SyncerCount} syncers ({Syncers})...",
                                syncerGroup.Key,
                                syncerGroup.Count(),
                                syncerGroup.Select(s => s.Item4));
                        }
                    }

                    _logger.Information("Completed sync group {Order} containing {SyncerCount} syncers ({Syncers}).", syncerGroup.Key, syncerGroup.Count(), syncerGroup.Select(s => s.Item4));
                }

                await syncComplete.ConfigureAwait(false);
                // Failures reported as progress rather than stream errors are collected into one
                // exception, which the general catch below turns into a failed sync.
                if (failedSyncers.Any()) throw new Exception("Synchronization failed for the following reasons: " + string.Join(", ", failedSyncers.Select(p => p.FailureReason)) + ".");

                LastSyncTime = DateTime.Now;
                _progressUpdater.OnNext(ProgressInfo.Success("Sync completed."));
                Complete(onComplete);
                _logger.Information("Sync completed.");
            }
            catch (OperationCanceledException) when (_cancelledWhenDisposed.IsCancellationRequested)
            {
                _logger.Information("Cancelling outstanding sync requests due to coordinator being disposed...");
                Cancel(onComplete);
            }
            catch (Exception ex)
            {
                // Failed runs also update LastSyncTime.
                LastSyncTime = DateTime.Now;
                _progressUpdater.OnNext(ProgressInfo.Failure(FailureReason.Unknown, "Sync failed."));
                _logger.Error(ex, "Exception ocurred performing sync: {Message}", ex.Message);
                // Every caller in this batch receives the same exception.
                Error(onComplete, ex);
            }
        }

        /// <summary>
        /// Try methods skip sources that are already finished instead of throwing; the same holds
        /// for Complete and Error.
        /// </summary>
        internal static void Cancel(IEnumerable<TaskCompletionSource<Unit>> taskCompletionSources)
        {
            foreach (var tcs in taskCompletionSources) tcs.TrySetCanceled();
        }

        internal static void Complete(IReadOnlyCollection<TaskCompletionSource<Unit>> taskCompletionSources)
        {
            foreach (var tcs in taskCompletionSources) tcs.TrySetResult(Unit.Default);
        }

        internal static void Error(IReadOnlyCollection<TaskCompletionSource<Unit>> readOnlyCollection, Exception ex)
        {
            foreach (var tcs in readOnlyCollection) tcs.TrySetException(ex);
        }
    }
}
