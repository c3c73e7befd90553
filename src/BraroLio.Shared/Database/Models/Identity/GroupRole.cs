using Finbuckle.MultiTenant;

namespace BraroLio.Shared.Database.Models.Identity;

/// <summary>
/// Assignment of a role to a group
/// </summary>
[MultiTenant]
public class GroupRole
{
	/// <summary>
	/// Id of the group
	/// </summary>
	public string GroupId { get; set; }

	/// <summary>
	/// Id of the role
	/// </summary>
	public string RoleId { get; set; }
}
