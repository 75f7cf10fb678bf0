/*
 * Keeps sync blocked while the device is offline. Start registers an "offline" prevention with the
 * sync coordinator, then replaces or lifts it as connectivity changes arrive. One SerialDisposable
 * holds the current prevention token, so assigning a new token disposes the old one and assigning
 * null lifts it. The serial slot and the connectivity subscription share one CompositeDisposable,
 * so Dispose ends the subscription and releases any prevention still held.
 */
namespace Renvinia.Quality2Go.Contracts.Common
{
    using System;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Reactive.Disposables;

    using Serilog;

    using Renvinia.Quality2Go.Common.Helpers;
    using Renvinia.Quality2Go.Contracts.Common.Tags;

    public class AllowSyncBasedOnConnectivityManager : IDisposable
    {
        public const string PreventionReason = "offline";

        readonly IConnectivity _connectivity;
        readonly ILogger _logger;
        readonly ISyncCoordinator _syncCoordinator;

        readonly CompositeDisposable _disposables = new CompositeDisposable();

        public AllowSyncBasedOnConnectivityManager(ILogger logger, ISyncCoordinator syncCoordinator, IConnectivity connectivity)
        {
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this._syncCoordinator = syncCoordinator ?? throw new ArgumentNullException(nameof(syncCoordinator));
            this._connectivity = connectivity ?? throw new ArgumentNullException(nameof(connectivity));
        }

        /// <inheritdoc />
        public void Dispose() => this._disposables.Dispose();

        public void Start()
        {
            // Sync is prevented before subscribing, so it stays blocked until a connectivity value
            // says otherwise.
            var prevented = new SerialDisposable().DisposeWith(this._disposables);
            prevented.Disposable = this._syncCoordinator.Prevent(PreventionReason);

            this._connectivity.ConnectChanges().Subscribe(connection =>
            {
                if (connection == ConnectivityLevel.Offline)
                {
                    this._logger.Information("Device is offline. Preventing sync.");
                    // The serial slot disposes the previous token, so this manager never holds
                    // more than one prevention.
                    prevented.Disposable = this._syncCoordinator.Prevent(PreventionReason);
                }
                else
                {
                    this._logger.Information("Device is online on an {Connectivity} connection. Allowing sync.", connection);
                    // Every level other than Offline counts as online.
                    prevented.Disposable = null;
                }
            }).DisposeWith(this._disposables);
        }
    }
}
