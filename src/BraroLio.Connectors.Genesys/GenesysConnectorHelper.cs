using System.Globalization;
using BraroLio.Connectors.Genesys.DataModels;

namespace BraroLio.Connectors.Genesys;

/// <summary>
/// Builds the notification topics for the queues and the interval of the aggregates query.
/// </summary>
public static class GenesysConnectorHelper
{
    /// <summary>
    /// The most topics one notification channel takes.
    /// </summary>
    private const int TopicLimit = 1000;

    /// <summary>
    /// The observation and details topics of every queue, as subscription entries ({"id": topic}),
    /// split into one list per channel of at most TopicLimit topics. A queue's two topics stay on
    /// the same channel.
    /// </summary>
    public static List<List<Dictionary<string, object>>> GetTopicList(List<GenesysQueue> queues)
    {
        return queues
            .SelectMany(queue => new[]
            {
                $"v2.analytics.queues.{queue.Id}.observations",
                $"v2.analytics.queues.{queue.Id}.observations.details"
            })
            .Select(topic => new Dictionary<string, object> { { "id", topic } })
            .Chunk(TopicLimit)
            .Select(chunk => chunk.ToList())
            .ToList();
    }

    /// <summary>
    /// Today, from local midnight to the next, as an ISO-8601 interval in UTC.
    /// </summary>
    public static string CreateInterval()
    {
        const string format = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
        var start = DateTime.Today.ToUniversalTime();
        return $"{start.ToString(format, CultureInfo.InvariantCulture)}/{start.AddDays(1).ToString(format, CultureInfo.InvariantCulture)}";
    }
}
