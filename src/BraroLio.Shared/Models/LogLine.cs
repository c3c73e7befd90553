using Serilog.Events;

namespace BraroLio.Shared.Models;

/// <summary>
/// A log event of the hub as it is forwarded to the cloud.
/// </summary>
public class LogLine
{
    public LogEventLevel LogLevel { get; set; }
    public string Message { get; set; }
    public string[] Args { get; set; }
    public string Exception { get; set; }
    public DateTimeOffset TimeStamp { get; set; }
}
