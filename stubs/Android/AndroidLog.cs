// Stand-in for Serilog.Sinks.Xamarin's AndroidLog sink: writes each event, formatted by the output template, as a logcat-style line to $Q2G_DATA_DIR/android.log, else to standard error (standard output is the runner's screen).
using System;
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Serilog
{
    public static class LoggerConfigurationXamarinExtensions
    {
        private const string DefaultOutputTemplate = "[{Level}] {Message:l}{NewLine:l}{Exception:l}";

        public static LoggerConfiguration AndroidLog(this LoggerSinkConfiguration sinkConfiguration, LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum,
            string outputTemplate = DefaultOutputTemplate, IFormatProvider formatProvider = null) =>
            sinkConfiguration.Sink(new AndroidLogSink(new MessageTemplateTextFormatter(outputTemplate, formatProvider)), restrictedToMinimumLevel);

        private sealed class AndroidLogSink : ILogEventSink
        {
            private static readonly object Sync = new object();
            private readonly ITextFormatter _formatter;
            private readonly string _path;

            public AndroidLogSink(ITextFormatter formatter)
            {
                _formatter = formatter;
                var dir = Environment.GetEnvironmentVariable("Q2G_DATA_DIR");
                _path = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "android.log");
            }

            public void Emit(LogEvent logEvent)
            {
                var text = new StringWriter();
                _formatter.Format(logEvent, text);
                var priority = logEvent.Level switch
                {
                    LogEventLevel.Verbose => 'V',
                    LogEventLevel.Debug => 'D',
                    LogEventLevel.Information => 'I',
                    LogEventLevel.Warning => 'W',
                    _ => 'E'
                };
                var tag = Android.App.Application.Context?.PackageName ?? "mono";
                var line = $"{logEvent.Timestamp:MM-dd HH:mm:ss.fff} {Environment.ProcessId,5} {Environment.CurrentManagedThreadId,5} {priority} {tag}: {text.ToString().TrimEnd()}{Environment.NewLine}";
                lock (Sync)
                {
                    if (_path == null)
                    {
                        Console.Error.Write(line);
                        return;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    File.AppendAllText(_path, line);
                }
            }
        }
    }
}
