using Finbuckle.MultiTenant;
using System.ComponentModel.DataAnnotations.Schema;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// A data structure provided by a connector, with the properties that tell the connector how to fill it
/// </summary>
[MultiTenant]
public class ConnectorDataStructure
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public int Id { get; set; }

	/// <summary>
	/// The id of the connector this data structure belongs to
	/// </summary>
	public int ConnectorId { get; set; }

	/// <summary>
	/// The id of the data structure
	/// </summary>
	public int DataStructureId { get; set; }

	/// <summary>
	/// The data structure
	/// </summary>
	public DataStructure DataStructure { get; set; }

	/// <summary>
	/// How the data is retrieved
	/// </summary>
	public DataRetrievalType Type { get; set; }

	/// <summary>
	/// Connector specific settings for this data structure
	/// </summary>
	[Column(TypeName = "jsonb")]
	public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
}
