/*
 * Requests a sync after each environment switch. Start subscribes to the environment manager's
 * switching notifications. For every switch it first waits until all handlers of that switch have
 * reported completion, such as the app setup accessor reloading its settings. It then asks the
 * sync coordinator for a sync with the DataMissing reason. Dispose ends the subscription.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Common
{
    public class SyncAfterEnvironmentSwitchStarter : IDisposable
    {
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly IEnvironmentManager  _environmentManager;
        private readonly ILogger             _logger;
        private readonly ISyncCoordinator    _syncCoordinator;


        public SyncAfterEnvironmentSwitchStarter(ILogger logger, IEnvironmentManager environmentManager, ISyncCoordinator syncCoordinator)
        {
            _logger              = logger              ?? throw new ArgumentNullException(nameof(logger));
            _environmentManager  = environmentManager  ?? throw new ArgumentNullException(nameof(environmentManager));
            _syncCoordinator     = syncCoordinator     ?? throw new ArgumentNullException(nameof(syncCoordinator));
        }


        public void Dispose() => _disposables.Dispose();


        public void Start()
        {
            _environmentManager.ConnectSwitchingEnvironment()
                               .DoAsync(async e => {
                                                       // Waiting here means the sync starts only after the
                                                       // other switch handlers, such as the app setup
                                                       // reload, have finished with the switch.
                                                       await e.WhenAllHandlersCompleted()
                                                              .ConfigureAwait(false);

                                                       _logger.Information("Trigger sync due to environment switch...");
                                                       // The request is awaited through ContinueSilenced,
                                                       // so the completion message is logged only after the
                                                       // request has finished.
                                                       await _syncCoordinator.RequestSyncAsync(SyncReason.DataMissing)
                                                                             .ContinueSilenced()
                                                                             .ConfigureAwait(false);
                                                       _logger.Information("Sync after environment switch completed.");
                                                   })
                               .Subscribe()
                               .DisposeWith(_disposables);
        }
    }
}
