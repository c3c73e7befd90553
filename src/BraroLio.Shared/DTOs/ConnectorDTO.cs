using System.Collections.Generic;

namespace BraroLio.Shared.DTOs;

/// <summary>
/// A connector as the cloud sends it: its type key picks the connector class, its properties are
/// that class's settings.
/// </summary>
public class ConnectorDTO
{
    public int Id { get; set; }
    public string Type { get; set; }
    public Dictionary<string, dynamic> Properties { get; set; } = new();
    public List<ConnectorDataStructureDTO> ConnectorDataStructures { get; set; } = new();
}
