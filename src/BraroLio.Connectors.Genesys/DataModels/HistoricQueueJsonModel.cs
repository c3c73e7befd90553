using Newtonsoft.Json;

namespace BraroLio.Connectors.Genesys.DataModels;

/// <summary>
/// The answer of the conversation aggregates query: one result per group (queue).
/// </summary>
public class HistoricQueueJsonModel
{
    [JsonProperty("results")]
    public List<QueueMetricsResult> Results { get; set; }
}

/// <summary>
/// The metrics of one queue, in the aggregates answer and in a queue observation notification.
/// </summary>
public class QueueMetricsResult
{
    [JsonProperty("group")]
    public QueueGroup Group { get; set; }

    [JsonProperty("data")]
    public List<MetricsData> Data { get; set; }
}

public class QueueGroup
{
    [JsonProperty("queueId")]
    public string QueueId { get; set; }
}

public class MetricsData
{
    [JsonProperty("metrics")]
    public List<Metric> Metrics { get; set; }
}

public class Metric
{
    [JsonProperty("metric")]
    public string MetricName { get; set; }

    [JsonProperty("stats")]
    public MetricStats Stats { get; set; }
}

public class MetricStats
{
    [JsonProperty("count")]
    public int Count { get; set; }

    [JsonProperty("ratio")]
    public double Ratio { get; set; }

    [JsonProperty("current")]
    public double Current { get; set; }
}
