using Newtonsoft.Json;

namespace BraroLio.Connectors.Genesys.DataModels;

/// <summary>
/// A query filter clause: its predicates combined by Type ("and" or "or").
/// </summary>
public class GenesysObservationClause
{
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("predicates")]
    public List<GenesysPredicate> Predicates { get; set; }
}

public class GenesysPredicate
{
    [JsonProperty("dimension")]
    public string Dimension { get; set; }

    [JsonProperty("value")]
    public string Value { get; set; }
}

/// <summary>
/// A query filter made of clauses combined by Type.
/// </summary>
public class GenesysHistoricQueueFilter
{
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("clauses")]
    public List<GenesysObservationClause> Clauses { get; set; }
}
