/*
 * Base for providers that work against a SqliteDatabase and react to synchronization: it wraps the
 * coordinator, exposes a completion signal, and disposes the wrapper along with the provider.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Modules.SynchronizationEngine.System;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal abstract class SyncBasedProviderBase : IDisposable
    {
        protected SqliteDatabase Database { get; }

        protected CompositeDisposable Disposables { get; } = new CompositeDisposable();

        protected IObservable<Unit> SyncCompleted { get; }

        protected ISyncCoordinator SyncCoordinator { get; }

        protected SyncBasedProviderBase(SqliteDatabase database, ISyncCoordinator syncCoordinator)
        {
            Database = database ?? throw new ArgumentNullException(nameof(database));
            // The wrapper is added to Disposables, so Dispose releases it; a null coordinator
            // makes ?. yield null, so ?? throws before any wrapping.
            SyncCoordinator = syncCoordinator?.IgnoreSyncRequestsWhileSyncing(19).DisposeWith(Disposables) ??
                              throw new ArgumentNullException(nameof(syncCoordinator));

            // Emits one Unit at once so subscribers can load immediately, then one per completed
            // status, after skipping completed reports at the head of the progress stream; built
            // on the unwrapped coordinator.
            SyncCompleted =
                Observable
                    .Concat(
                        Observable.Return(Unit.Default),
                        syncCoordinator
                            .ConnectProgressChanged()
                            .SkipWhile(p => p.Status.HasCompleted())
                            .Where(p => p.Status.HasCompleted())
                            .Select(_ => Unit.Default));
        }

        public void Dispose()
        {
            // Disposes everything registered in Disposables, including the wrapped coordinator.
            Disposables?.Dispose();
        }
    }
}
