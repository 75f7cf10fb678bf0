/*
 * Runs data synchronization whenever the sync coordinator asks for it, and halts it while the
 * environment changes. InitializeAsync prepares the database and subscribes to sync requests. Each
 * request goes to SynchronizeAsync, which lets at most one sync run, chained through _syncTask. An
 * environment switch sets _switchingEnvironment, waits for the running sync and wipes the sync
 * preferences and database. It keeps new syncs from starting until every switching handler has
 * finished. The lock on this object guards the check-and-start of a sync against the switch flag.
 */
using System;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Prism.Mvvm;
using Serilog;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal class SynchronizationService : IDisposable
    {
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly DataProvider _dataProvider;
        private readonly ILogger _logger;
        private readonly ISyncCoordinator _syncCoordinator;
        /// <summary>
        /// Preferences scoped under the SynchronizeDataService name; cleared on an environment
        /// switch.
        /// </summary>
        private readonly IScopedPreferences _syncEnginePreferences;
        private readonly SynchronizeDataService _synchronizeDataService;
        /// <summary>
        /// Task of the sync in progress, including its reporting continuation. It starts completed
        /// so the first request need not wait, and it is volatile because it is read outside the
        /// lock.
        /// </summary>
        private volatile Task _syncTask = Task.CompletedTask;
        private bool _switchingEnvironment;

        public SynchronizationService(ILogger logger, DataProvider dataProvider, IPreferences preferences,
            ISyncCoordinator syncCoordinator,
            IUrlProvider urlProvider,
            IEnvironmentManager environmentManager,
            IAppSetupAccessor appSetupAccessor,
            ILoginService loginService,
            HttpMessageHandler httpMessageHandler)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
            if (preferences == null) throw new ArgumentNullException(nameof(preferences));
            if (environmentManager == null) throw new ArgumentNullException(nameof(environmentManager));
            _syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));

            _syncEnginePreferences = preferences.WithSharedName(nameof(SynchronizeDataService));
            _synchronizeDataService = new SynchronizeDataService(logger, dataProvider, _syncEnginePreferences, urlProvider,
                appSetupAccessor, httpMessageHandler, loginService)
                .DisposeWith(_disposables);

            // Once the Environment is changing, we need to stop syncing.
            // Once we've stopped syncing, we can clear the sync's local cache to avoid merge conflicts
            environmentManager.ConnectSwitchingEnvironment()
                .DoAsync(HandleSwitchEnvironmentAsync)
                .Subscribe()
                .DisposeWith(_disposables);
        }

        public void Dispose()
        {
            _disposables?.Dispose();
        }

        public async Task InitializeAsync()
        {
            _logger.Information("Initializing data provider...");
            var createdNewDatabase = await _dataProvider.InitializeAsync().ConfigureAwait(false);
            if (createdNewDatabase)
            {
                _logger.Information("Database migration was applied. Resetting synchronization times.");
                // When InitializeAsync reports a new database, the stored sync times are reset so
                // they do not describe data the database lacks.
                await _synchronizeDataService.ResetSyncTimes().ConfigureAwait(false);
            }

            // Subscribed only after the database is ready, so no sync request is handled before
            // then.
            _syncCoordinator.ConnectPerformSync(20)
                .SelectAndSwitch(p => p.WhenShouldStart())
                .DoAsync(SynchronizeAsync)
                .Subscribe()
                .DisposeWith(_disposables);

            _logger.Information("Synchronization service initialized.");
        }

        private async Task HandleSwitchEnvironmentAsync(IEnvironmentSwitching environmentSwitching)
        {
            lock (this) _switchingEnvironment = true;
            try
            {
                // Waits for the running sync to finish before the database is deleted under it.
                await _syncTask.ConfigureAwait(false);

                _logger.Information("Clearing sync database due to environment switch...");
                _syncEnginePreferences.Clear();
                await _dataProvider.DeleteAndReinitializeDatabaseAsync().ConfigureAwait(false);

                _logger.Information("Cleared sync database due to environment switch.");
                // Syncing stays off until every handler is done, so no sync runs against the old
                // environment's app setup.
                await environmentSwitching.WhenAllHandlersCompleted().ConfigureAwait(false);
            }
            finally
            {
                // Runs even when clearing fails, so the switch is not left waiting on this handler
                // and syncing is enabled again.
                environmentSwitching.ReportHandlerCompleted();
                _switchingEnvironment = false;
            }
        }

        private async Task SynchronizeAsync(ISyncProgressReporter progressReporter)
        {
            try
            {
                // A request arriving during a switch is completed at once without syncing.
                if (_switchingEnvironment)
                {
                    progressReporter.OnCompleted();
                    return;
                }

                // The snapshot detects whether another request started a sync during the wait.
                // Example: requests A and B both wait on task T. A takes the lock first, finds T
                // still current and starts S. B then finds S rather than T and only completes.
                var localSyncTask = _syncTask;
                await localSyncTask.ConfigureAwait(false);
                lock (this)
                {
                    // The switch flag is checked again because a switch may begin while the
                    // previous sync is awaited.
                    if (localSyncTask == _syncTask && !_switchingEnvironment)
                    {
                        progressReporter.OnProgress(0, "Starting...");
                        // _syncTask becomes the continuation, so anyone awaiting it also waits for
                        // the result to be logged and reported.
                        _syncTask = _synchronizeDataService.SyncAsync(progressReporter).ContinueWith(t =>
                            {
                                try
                                {
                                    // Rethrows the sync's exception wrapped in an
                                    // AggregateException, which is reported as an unknown failure.
                                    t.Wait();
                                    _logger.Information("Synchronization completed successfully.");
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error(ex, "Exception synchronizing.");
                                    progressReporter.OnFailure(FailureReason.Unknown, $"Error synchronizing.");
                                }

                                progressReporter.OnCompleted();
                            }, 
                            TaskContinuationOptions.ExecuteSynchronously);
                    }
                    else
                    {
                        progressReporter.OnCompleted();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches only errors raised before or while starting the sync; failures of the
                // sync itself are handled in the continuation.
                progressReporter.OnError(ex);
            }
        }
    }
}
