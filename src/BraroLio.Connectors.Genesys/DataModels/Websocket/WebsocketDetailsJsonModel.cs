using Newtonsoft.Json;

namespace BraroLio.Connectors.Genesys.DataModels.Websocket;

/// <summary>
/// A notification on a queue's observation details topic: per metric, the observed
/// conversations with the time each was observed.
/// </summary>
public class WebsocketDetailsJsonModel
{
    [JsonProperty("topicName")]
    public string TopicName { get; set; }

    [JsonProperty("eventBody")]
    public WebsocketDetailsEventBody EventBody { get; set; }
}

public class WebsocketDetailsEventBody
{
    [JsonProperty("results")]
    public List<WebsocketDetailsResult> Results { get; set; }
}

public class WebsocketDetailsResult
{
    [JsonProperty("data")]
    public WebsocketDetailsData Data { get; set; }
}

public class WebsocketDetailsData
{
    [JsonProperty("metric")]
    public string MetricName { get; set; }

    [JsonProperty("observations")]
    public List<WebsocketObservation> Observations { get; set; }
}

public class WebsocketObservation
{
    [JsonProperty("observationDate")]
    public string ObservationDate { get; set; }
}
