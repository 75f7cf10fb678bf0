/*
 * Requests a sync on a timer whose period follows the app setup's SyncInterval. Start reads the
 * current interval once, then appends every later SyncInterval change from the accessor's
 * property-changed stream. Each interval is mapped to a timer, and each tick asks the sync
 * coordinator for a sync with the Periodic reason. The subscription is held in a disposable
 * collection, so Dispose stops the timer.
 */
using System;
using System.Reactive.Disposables;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Serilog;
using static System.Reactive.Linq.Observable;

namespace Renvinia.Quality2Go.Modules.Common
{
    internal class PeriodicSyncer : IDisposable
    {
        /// <summary>
        /// Lower bound applied to any configured interval at or below it, so a zero or tiny value
        /// cannot make the timer fire almost continuously.
        /// </summary>
        private static readonly TimeSpan _minimumSyncInterval = TimeSpan.FromMilliseconds(100);

        private readonly IAppSetupAccessor _appSetupAccessor;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly ILogger _logger;
        private readonly ISyncCoordinator _syncCoordinator;


        public PeriodicSyncer(ILogger logger, ISyncCoordinator syncCoordinator,
                              IAppSetupAccessor appSetupAccessor)
        {
            _logger             = logger             ?? throw new ArgumentNullException(nameof(logger));
            _syncCoordinator    = syncCoordinator    ?? throw new ArgumentNullException(nameof(syncCoordinator));
            _appSetupAccessor   = appSetupAccessor   ?? throw new ArgumentNullException(nameof(appSetupAccessor));
        }


        public void Dispose() => _disposables.Dispose();


        public void Start()
        {
            // The current value is read first because the property-changed stream reports only
            // later changes, not the value already stored.
            FromAsync(() => _appSetupAccessor.SyncInterval)
                .Log(_logger)
                .Concat(_appSetupAccessor.ConnectPropertyChanged()
                                         .Where(pc => pc.Key == nameof(_appSetupAccessor.SyncInterval))
                                         .Select(p => (TimeSpan)p.Value)
                                         .Log(_logger))
                .SelectAndSwitch(i => {
                                     // TimeSpan.MaxValue is also what the accessor returns when no
                                     // interval is stored; here it turns ticking off by returning
                                     // a stream that never emits.
                                     if (i == TimeSpan.MaxValue) {
                                         _logger.Information("SyncInterval has been changed to TimeSpan.MaxValue so disabling periodic checking.");
                                         return Never<long>();
                                     }
                                     else if (i <= _minimumSyncInterval) {
                                         _logger.Information("SyncInterval <= {MinimumSyncInterval}, increasing it to minimum.",
                                                             _minimumSyncInterval);
                                         i = _minimumSyncInterval;
                                     }

                                     _logger.Information("SyncInterval has been changed to {SyncInterval}.", i);
                                     return Interval(i);
                                 })
                .DoAsync(_ => _syncCoordinator.RequestSyncAsync(SyncReason.Periodic).ContinueSilenced())
                .Log(_logger)
                .Subscribe()
                .DisposeWith(_disposables);
        }
    }
}
