using Finbuckle.MultiTenant;
using Newtonsoft.Json;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// Holds authentication settings
/// </summary>
[MultiTenant]
public class AuthenticationOptions
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	[JsonIgnore]
	public int Id { get; set; }

	/// <summary>
	/// Tenant id
	/// </summary>
	[JsonIgnore]
	public string TenantId { get; set; }

	/// <summary>
	/// Custom domains of the tenant
	/// </summary>
	public List<string> Domains { get; set; }

	/// <summary>
	/// List of IP addresses allowed to authenticate
	/// </summary>
	/// <remarks>
	/// Values can also contain subnets. For example, "192.168.0.0/24"
	/// </remarks>
	public List<string> IpAllowList { get; set; }
}
