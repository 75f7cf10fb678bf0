// Stand-in for Xamarin.Essentials Connectivity: reports this machine's network interfaces.
// Any interface up (loopback too, since the app's back end runs on 127.0.0.1) gives Internet;
// a wired or wireless link, or loopback alone, is reported as WiFi (unmetered).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }

    public enum ConnectionProfile
    {
        Unknown,
        Bluetooth,
        Cellular,
        Ethernet,
        WiFi
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles)
        {
            NetworkAccess = access;
            ConnectionProfiles = connectionProfiles;
        }

        public NetworkAccess NetworkAccess { get; }

        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
    }

    public static class Connectivity
    {
        private static readonly object Sync = new object();
        private static EventHandler<ConnectivityChangedEventArgs> _changed;
        private static string _last;

        /// <summary>
        /// Gives only Internet or None, so Local, ConstrainedInternet and Unknown never appear,
        /// unlike Xamarin.Essentials, which reports them from the platform; Ethernet and Bluetooth
        /// profiles never appear either.
        /// </summary>
        public static NetworkAccess NetworkAccess => Up().Any() ? NetworkAccess.Internet : NetworkAccess.None;

        public static IEnumerable<ConnectionProfile> ConnectionProfiles
        {
            get
            {
                var up = Up();
                var external = up.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();
                if (external.Count == 0)
                    return up.Count == 0 ? new ConnectionProfile[0] : new[] { ConnectionProfile.WiFi };
                return external.Select(n => n.NetworkInterfaceType switch
                    {
                        NetworkInterfaceType.Ppp or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => ConnectionProfile.Cellular,
                        _ => ConnectionProfile.WiFi
                    })
                    .Distinct()
                    .ToList();
            }
        }

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add
            {
                lock (Sync)
                {
                    if (_changed == null)
                    {
                        _last = State();
                        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
                    }
                    _changed += value;
                }
            }
            remove
            {
                lock (Sync)
                {
                    _changed -= value;
                    if (_changed == null)
                        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
                }
            }
        }

        private static List<NetworkInterface> Up()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                                || (n.NetworkInterfaceType == NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Unknown))
                    .ToList();
            }
            catch (NetworkInformationException)
            {
                return new List<NetworkInterface>();
            }
        }

        private static string State() => NetworkAccess + ":" + string.Join(",", ConnectionProfiles);

        private static void OnNetworkChanged(object sender, EventArgs e)
        {
            EventHandler<ConnectivityChangedEventArgs> handler;
            lock (Sync)
            {
                var state = State();
                if (state == _last)
                    return;
                _last = state;
                handler = _changed;
            }
            handler?.Invoke(null, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
        }
    }
}
