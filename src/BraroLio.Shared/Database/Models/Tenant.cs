using BraroLio.Shared.Interfaces;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// A tenant of the application
/// </summary>
public class Tenant : ITenant
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public string Id { get; set; }

	/// <summary>
	/// Identifier used to resolve the tenant
	/// </summary>
	public string Identifier { get; set; }

	/// <summary>
	/// Display name
	/// </summary>
	public string Name { get; set; }

	/// <inheritdoc />
	public string Parent { get; set; }
}
