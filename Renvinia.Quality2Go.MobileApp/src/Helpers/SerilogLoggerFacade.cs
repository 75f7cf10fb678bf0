/*
 * Adapts Prism's logging interface to a Serilog logger: each message is written at the Serilog
 * level matching its category, with no exception attached and the priority ignored. A category
 * other than Debug, Exception, Info or Warn throws ArgumentOutOfRangeException instead of being
 * logged.
 */
using System;
using Prism.Logging;
using Serilog;
using Serilog.Events;
using ILogger = Prism.Logging.ILoggerFacade;

namespace Renvinia.Quality2Go.MobileApp.Helpers
{
    internal class SerilogLoggerFacade : ILogger
    {
        private readonly Serilog.ILogger _logger;

        public SerilogLoggerFacade(Serilog.ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Log(string message, Category category, Priority priority) =>
            _logger.Write(ToLogEventLevel(category), exception: null!, message);

        private LogEventLevel ToLogEventLevel(Category category) => category switch
        {
            Category.Debug => LogEventLevel.Debug,
            Category.Exception => LogEventLevel.Error,
            Category.Info => LogEventLevel.Information,
            Category.Warn => LogEventLevel.Warning,
            _ => throw new ArgumentOutOfRangeException(nameof(category), category, null),
        };
    }
}
