using Newtonsoft.Json;

namespace BraroLio.Connectors.Genesys.DataModels.Websocket;

/// <summary>
/// A notification on a queue's observations topic.
/// </summary>
public class WebsocketJsonModel
{
    [JsonProperty("topicName")]
    public string TopicName { get; set; }

    [JsonProperty("eventBody")]
    public QueueMetricsResult EventBody { get; set; }
}
