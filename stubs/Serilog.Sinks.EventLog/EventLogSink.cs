// Stand-in for the Serilog.Sinks.EventLog package (not served by this machine's registry): the
// WriteTo.EventLog call the hub makes, writing each event to the Windows event log through the
// System.Diagnostics.EventLog package.
using System.Diagnostics;
using System.Runtime.Versioning;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog
{
    public static class EventLogLoggerConfigurationExtensions
    {
        [SupportedOSPlatform("windows")]
        public static LoggerConfiguration EventLog(this LoggerSinkConfiguration sinkConfiguration, string source,
            string logName = "Application", bool manageEventSource = false)
        {
            if (manageEventSource && !System.Diagnostics.EventLog.SourceExists(source))
                System.Diagnostics.EventLog.CreateEventSource(source, logName);

            return sinkConfiguration.Sink(new Serilog.Sinks.EventLog.EventLogSink(source, logName));
        }
    }
}

namespace Serilog.Sinks.EventLog
{
    [SupportedOSPlatform("windows")]
    public class EventLogSink : ILogEventSink
    {
        private readonly System.Diagnostics.EventLog _log;

        public EventLogSink(string source, string logName)
        {
            _log = new System.Diagnostics.EventLog(logName) { Source = source };
        }

        public void Emit(LogEvent logEvent)
        {
            var type = logEvent.Level switch
            {
                LogEventLevel.Error or LogEventLevel.Fatal => EventLogEntryType.Error,
                LogEventLevel.Warning => EventLogEntryType.Warning,
                _ => EventLogEntryType.Information
            };
            var message = logEvent.RenderMessage();
            if (logEvent.Exception != null)
                message += Environment.NewLine + logEvent.Exception;
            // The event log refuses entries longer than about 31k characters.
            _log.WriteEntry(message.Length > 31000 ? message[..31000] : message, type);
        }
    }
}
