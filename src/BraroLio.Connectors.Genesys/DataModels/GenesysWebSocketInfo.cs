using Newtonsoft.Json;

namespace BraroLio.Connectors.Genesys.DataModels;

/// <summary>
/// A notification channel as the channel creation answers it: its id, the websocket URI to
/// connect to and the time the channel expires.
/// </summary>
public class GenesysWebSocketInfo
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("connectUri")]
    public string ConnectUri { get; set; }

    [JsonProperty("expires")]
    public DateTime Expires { get; set; }

    [JsonIgnore]
    public bool IsExpired => DateTime.UtcNow >= Expires.ToUniversalTime();
}
