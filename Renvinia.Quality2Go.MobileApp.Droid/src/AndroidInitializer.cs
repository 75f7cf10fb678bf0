/*
 * Prepares Android-specific startup: reads a secret from manifest metadata, adds a Serilog step
 * tagging events with version and platform and writing to the Android log, and registers an
 * Android culture manager as a Prism singleton.
 */
using System;
using Android.Content.PM;
using Renvinia.Quality2Go.MobileApp.Helpers;
using Serilog;

namespace Renvinia.Quality2Go.MobileApp.Droid;

public class AndroidInitializer : IExtendedPlatformInitializer
{
    public AndroidInitializer(ApplicationInfo applicationInfo)
    {
        var metaData = applicationInfo.MetaData;
        var secret = metaData?.GetString("AppCenterSecret");
        // When metadata or the key is absent, secret is null and interpolation yields "android=;".
        AppCenterSecret = $"android={secret};";
    }

    public string AppCenterSecret { get; }

    public Func<LoggerConfiguration, LoggerConfiguration> ConfigureLogging { get; } = c =>
        c.Enrich.WithProperty("Version", ThisAssembly.AssemblyInformationalVersion)
            .Enrich.WithProperty("Platform", "Android")
            .WriteTo.AndroidLog(outputTemplate: "[{Level}|{SourceContext}] {Message:l}{NewLine:l}{Exception:l}");

    public void RegisterTypes(Prism.Ioc.IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton(typeof(Renvinia.Quality2Go.Common.Localization.ICultureInfoManager), typeof(Services.AndroidCultureInfoManager));
    }
}
