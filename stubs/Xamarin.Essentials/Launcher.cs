// Stand-in for Xamarin.Essentials Launcher: this machine has no browser for the app, so each
// opened URI is recorded in Launcher.Opened and printed as "[launcher] open <uri>".
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static List<Uri> Opened { get; } = new List<Uri>();

        public static Task OpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
                throw new ArgumentNullException(nameof(uri));
            return OpenAsync(new Uri(uri));
        }

        public static Task OpenAsync(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            lock (Opened)
                Opened.Add(uri);
            Console.WriteLine("[launcher] open " + uri.OriginalString);
            return Task.CompletedTask;
        }
    }
}
