// Stand-in for Xamarin.Essentials AppInfo and VersionTracking: the app's identity and version
// (from the loaded Renvinia.Quality2Go.MobileApp assembly, else the entry assembly), and the
// launched-version history kept through Preferences.
using System;
using System.Linq;
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        /// <summary>
        /// Fixed here, where Xamarin.Essentials reads name and package from the installed app;
        /// Version below comes from an assembly, not the app manifest.
        /// </summary>
        public static string Name => "Quality2Go";

        public static string PackageName => "com.renvinia.q2s";

        private static Assembly App =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Renvinia.Quality2Go.MobileApp")
            ?? Assembly.GetEntryAssembly()
            ?? typeof(AppInfo).Assembly;

        public static Version Version => App.GetName().Version ?? new Version(0, 0);

        public static string VersionString =>
            App.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? Version.ToString();

        public static string BuildString => Version.Revision >= 0 ? Version.Revision.ToString() : "0";
    }

    public static class VersionTracking
    {
        private const string SharedName = "xamarin.essentials.versiontracking";

        public static void Track()
        {
            Add("VersionTracking.Versions", AppInfo.VersionString);
            Add("VersionTracking.Builds", AppInfo.BuildString);
        }

        private static void Add(string key, string value)
        {
            var history = Preferences.Get(key, "", SharedName).Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (history.Contains(value))
                return;
            history.Add(value);
            Preferences.Set(key, string.Join("|", history), SharedName);
        }
    }
}
