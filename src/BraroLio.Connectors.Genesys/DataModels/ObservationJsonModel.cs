namespace BraroLio.Connectors.Genesys.DataModels;

/// <summary>
/// The part of the queue observations answer that is read: the ids mapped to the AVAILABLE
/// system presence.
/// </summary>
public class ObservationJsonModel
{
    public SystemToOrganizationMappings systemToOrganizationMappings { get; set; }
}

public class SystemToOrganizationMappings
{
    public List<string> AVAILABLE { get; set; }
}
