/*
 * Provides an IConnectivity with a fixed level, unmetered by default. ConnectChanges emits that
 * Level once and then completes, and the static Instance is a shared unmetered one.
 */
using System;
using System.Reactive.Linq;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public class OnlineConnectivity : IConnectivity
    {
        public static readonly IConnectivity Instance = new OnlineConnectivity(ConnectivityLevel.UnMetered);
        public ConnectivityLevel Level { get; }

        public OnlineConnectivity(ConnectivityLevel level = ConnectivityLevel.UnMetered)
        {
            Level = level;
        }

        public IObservable<ConnectivityLevel> ConnectChanges()
        {
            return Observable.Return(Level);
        }
    }
}
