using Finbuckle.MultiTenant;

namespace BraroLio.Shared.Database.Models.Identity;

/// <summary>
/// A former password of a user
/// </summary>
[MultiTenant]
public class ApplicationUserPasswordHistory
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public int Id { get; set; }
}
