using Finbuckle.MultiTenant;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// An agent of a Cisco UCM
/// </summary>
[MultiTenant]
public class CiscoUCMAgent
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public int Id { get; set; }
}
