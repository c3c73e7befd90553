using Finbuckle.MultiTenant;

namespace BraroLio.Shared.Database.Models.Identity;

/// <summary>
/// Membership of a user in a group
/// </summary>
[MultiTenant]
public class UserGroup
{
	/// <summary>
	/// Id of the user
	/// </summary>
	public string UserId { get; set; }

	/// <summary>
	/// Id of the group
	/// </summary>
	public string GroupId { get; set; }
}
