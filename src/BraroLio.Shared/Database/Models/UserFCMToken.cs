using Finbuckle.MultiTenant;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// A Firebase Cloud Messaging token of a user's device
/// </summary>
[MultiTenant]
public class UserFCMToken
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public int Id { get; set; }
}
