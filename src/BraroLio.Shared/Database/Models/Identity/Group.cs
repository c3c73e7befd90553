using Finbuckle.MultiTenant;

namespace BraroLio.Shared.Database.Models.Identity;

/// <summary>
/// A group of users
/// </summary>
[MultiTenant]
public class Group
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public string Id { get; set; }
}
