using System.Data;

namespace BraroLio.Shared.Models;

/// <summary>
/// Data of one connector data structure, as it is queued for the cloud.
/// </summary>
public class ConnectorDataUpdate
{
    public int ConnectorId { get; set; }
    public int ConnectorDataStructureId { get; set; }
    public DataTable Data { get; set; }
}
