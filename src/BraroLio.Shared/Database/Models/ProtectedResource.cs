using BraroLio.Shared.Extensions;
using BraroLio.Shared.Models.Access;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// Base class for protected resources, provides access control for users and groups
/// </summary>
public abstract class ProtectedResource
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public int Id { get; set; }

	/// <summary>
	/// Groups with access
	/// </summary>
	[Column(TypeName = "jsonb")]
	public Dictionary<string, AccessItem> Groups { get; set; }

	/// <summary>
	/// Users with access
	/// </summary>
	[Column(TypeName = "jsonb")]
	public Dictionary<string, AccessItem> Users { get; set; }
}
