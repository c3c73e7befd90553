/*
 * Forwards each Serilog event to the cloud log stream by building a LogLine and passing it to
 * ISignalRService.AddLog. In SignalRService, AddLog only queues the line for the background send
 * loop.
 */
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Models;
using Microsoft.Extensions.DependencyInjection;
using OnPremiseConnectorHub.Services;
using Serilog.Core;
using Serilog.Events;

namespace OnPremiseConnectorHub.Logging;

public class ApiLogSink : ILogEventSink
{
    private readonly IServiceProvider _serviceProvider;

    public ApiLogSink(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void Emit(LogEvent logEvent)
    {
        var signalRService = _serviceProvider.GetService<ISignalRService>();
        // If no ISignalRService can be resolved, the event is dropped rather than kept.
        if (signalRService == null)
            return;

        var logLine = new LogLine
        {
            LogLevel = logEvent.Level,
            Exception = logEvent.Exception?.ToJson(true),
            Message = logEvent.MessageTemplate.Text,
            Args = logEvent.Properties.Where(x => x.Key != "SourceContext").Select(x => x.Value.ToString()).ToArray(),
            TimeStamp = logEvent.Timestamp
        };

        // Enqueue the log event for asynchronous processing
        signalRService.AddLog(logLine);
    }
}
