/*
 * Extends Prism's platform initializer with an App Center secret and a hook for adjusting Serilog
 * configuration.
 */
using System;
using Prism;
using Serilog;

namespace Renvinia.Quality2Go.MobileApp.Helpers
{
    public interface IExtendedPlatformInitializer : IPlatformInitializer
    {
        string AppCenterSecret { get; }

        Func<LoggerConfiguration, LoggerConfiguration> ConfigureLogging { get; }
    }
}
