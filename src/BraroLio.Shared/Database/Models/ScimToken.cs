using Finbuckle.MultiTenant;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// A token for the SCIM provisioning endpoints
/// </summary>
[MultiTenant]
public class ScimToken
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public int Id { get; set; }
}
