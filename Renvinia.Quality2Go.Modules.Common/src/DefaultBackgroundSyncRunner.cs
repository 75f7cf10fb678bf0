/*
 * Runs a sync when a background trigger calls ExecuteAsync, but only if at least eight hours have
 * passed since the coordinator's last sync. Failures from the sync are logged and swallowed, so
 * the caller never sees them.
 */
using Renvinia.Quality2Go.Contracts.Common;
using Serilog;
using System;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Modules.Common
{
    public class DefaultBackgroundSyncRunner : IBackgroundSyncRunner
    {
        private readonly ILogger _logger;
        private readonly ISyncCoordinator _syncCoordinator;
        private readonly TimeSpan _minPeriod = TimeSpan.FromHours(8);

        public DefaultBackgroundSyncRunner(ILogger logger, ISyncCoordinator syncCoordinator)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _logger = _logger.ForContext(GetType());
            _syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));
        }

        public async Task ExecuteAsync()
        {
            _logger.Information("Background service requested sync");

            // Example: a last sync three hours ago gives 3h, which is below 8h, so the run is
            // skipped; a last sync time in the future gives a negative span and is skipped as
            // well.
            var timeSinceLastSync = DateTime.Now - _syncCoordinator.LastSyncTime;

            if (timeSinceLastSync < _minPeriod)
            {
                _logger.Information("Background sync skipped: " +
                    "Last sync ({LastSyncTime}) less than the minimum period ({MinimumPeriod}) ago",
                    _syncCoordinator.LastSyncTime,
                    _minPeriod);

                return;
            }

            _logger
                .ForContext("TimeSinceLastSync", timeSinceLastSync.ToString())
                .ForContext("MinimumPeriod", _minPeriod)
                .Information("Starting background sync, last sync at ({LastSyncTime})", _syncCoordinator.LastSyncTime);

            // Every exception is caught, so a failed sync ends as a log entry.
            try
            {
                await _syncCoordinator.RequestSyncAsync(SyncReason.Background);
                _logger.Information("Background sync completed");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Background sync failed");
            }
        }
    }
}
