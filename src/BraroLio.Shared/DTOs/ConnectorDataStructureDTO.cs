using System.Collections.Generic;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.DTOs;

/// <summary>
/// One data structure of a connector, with the properties that tell the connector how to fill it.
/// </summary>
public class ConnectorDataStructureDTO
{
    public int Id { get; set; }
    public DataRetrievalType Type { get; set; }
    public Dictionary<string, object> Properties { get; set; } = new();
    public DataStructure DataStructure { get; set; }
}
