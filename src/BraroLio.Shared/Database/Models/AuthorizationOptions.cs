using Finbuckle.MultiTenant;
using Newtonsoft.Json;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// Configuration for authorization settings
/// </summary>
[MultiTenant]
public class AuthorizationOptions
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	[JsonIgnore]
	public int Id { get; set; }

	/// <summary>
	/// Id of the default user role
	/// </summary>
	/// <remarks>
	/// Users that are authenticated but don't have access levels for any role, will be granted access to this role
	/// </remarks>
	public string DefaultRoleId { get; set; }
}
