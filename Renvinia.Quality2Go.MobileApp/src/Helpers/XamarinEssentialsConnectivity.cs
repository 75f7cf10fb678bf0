/*
 * Reports network connectivity as Offline, Metered or UnMetered, both as a current value and as a
 * change stream fed by Xamarin.Essentials connectivity events. The stream starts in the
 * constructor and is shared through a one-value replay, so late subscribers get the latest level.
 * Dispose stops it.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common.Helpers;

namespace Renvinia.Quality2Go.MobileApp.Helpers
{
    public class XamarinEssentialsConnectivity : IConnectivity
    {
        private readonly CompositeDisposable _disposables = new();
        private readonly IObservable<ConnectivityLevel> _level;

        public XamarinEssentialsConnectivity()
        {
            // The current level comes first, then each change event re-reads Level instead of
            // using the event payload. Throttle emits only after a quiet second, so a burst of
            // events yields one level and even the first value arrives a second late.
            var level = Observable.Return(Level)
                .Concat(from ea in Observable.FromEvent<EventHandler<global::Xamarin.Essentials.ConnectivityChangedEventArgs>, global::Xamarin.Essentials.ConnectivityChangedEventArgs>(a => (o, e) => a(e),
                                handler => global::Xamarin.Essentials.Connectivity.ConnectivityChanged += handler,
                                handler => global::Xamarin.Essentials.Connectivity.ConnectivityChanged -= handler)
                            select Level)
                .Throttle(TimeSpan.FromSeconds(1))
                .Replay(1);

            _level = level;

            level
                .Connect()
                .DisposeWith(_disposables);
        }

        public ConnectivityLevel Level =>
            ConvertToLevel(global::Xamarin.Essentials.Connectivity.NetworkAccess, global::Xamarin.Essentials.Connectivity.ConnectionProfiles);

        public IObservable<ConnectivityLevel> ConnectChanges() => _level.Throttle(TimeSpan.FromSeconds(1));

        public void Dispose() => _disposables.Dispose();

        private static ConnectivityLevel ConvertToLevel(global::Xamarin.Essentials.NetworkAccess networkAccess,
            System.Collections.Generic.IEnumerable<global::Xamarin.Essentials.ConnectionProfile> connectionProfiles)
        {
            // Anything short of full internet access is Offline. With internet, WiFi plus Cellular
            // gives UnMetered and Cellular alone gives Metered.
            if (networkAccess != global::Xamarin.Essentials.NetworkAccess.Internet)
                return ConnectivityLevel.Offline;

            var isUnmetered = connectionProfiles.Any(cp => cp == global::Xamarin.Essentials.ConnectionProfile.WiFi);

            return isUnmetered ? ConnectivityLevel.UnMetered : ConnectivityLevel.Metered;
        }
    }
}
