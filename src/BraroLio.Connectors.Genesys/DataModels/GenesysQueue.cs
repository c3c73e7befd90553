using Newtonsoft.Json;

namespace BraroLio.Connectors.Genesys.DataModels;

/// <summary>
/// One page of the routing queue list.
/// </summary>
public class GenesysQueueResponse
{
    [JsonProperty("entities")]
    public List<GenesysQueue> Entities { get; set; }
}

public class GenesysQueue
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }
}
