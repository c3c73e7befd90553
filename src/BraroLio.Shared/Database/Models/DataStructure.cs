using BraroLio.Shared.Interfaces;
using Finbuckle.MultiTenant;
using Newtonsoft.Json;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// Model of a cloudifier object of type 'data structure': a named, ordered list of columns.
/// </summary>
[MultiTenant]
public class DataStructure
{
	public int Id { get; set; }

	public string Name { get; set; }

	/// <summary>
	/// Identifies a structure that a connector provides, e.g. "Micc.queue"
	/// </summary>
	public string SystemKey { get; set; }

	public List<Column> Columns { get; set; } = new List<Column>();

	[JsonIgnore]
	public string TenantId { get; set; }
}
