using Finbuckle.MultiTenant;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// A connector to a data source, running on a cloudifier cluster
/// </summary>
[MultiTenant]
public class Connector
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public int Id { get; set; }

	/// <summary>
	/// The id of the <see cref="CloudifierCluster"/> the connector runs on
	/// </summary>
	public int? ClusterID { get; set; }

	/// <summary>
	/// The data structures this connector provides
	/// </summary>
	public List<ConnectorDataStructure> ConnectorDataStructures { get; set; } = new List<ConnectorDataStructure>();
}
