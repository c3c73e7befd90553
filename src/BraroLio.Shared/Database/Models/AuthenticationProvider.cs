using Finbuckle.MultiTenant;
using System.ComponentModel.DataAnnotations;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// A custom authentication provider for use in tenant specific pages
/// </summary>
[MultiTenant]
public class AuthenticationProvider
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	[Key]
	public Guid Id { get; set; }

	/// <summary>
	/// Tenant id
	/// </summary>
	public string TenantId { get; set; }

	/// <summary>
	/// Name to display on Buttons
	/// </summary>
	public string Name { get; set; }

	/// <summary>
	/// Icon to show on Buttons
	/// </summary>
	public string Icon { get; set; }

	/// <summary>
	/// The client identifier
	/// </summary>
	public string ClientId { get; set; }

	/// <summary>
	/// The client secret
	/// </summary>
	public string ClientSecret { get; set; }

	/// <summary>
	/// Authority
	/// </summary>
	public string Authority { get; set; }

	/// <summary>
	/// The OIDC/.well-known/openid-configuration endpoint
	/// </summary>
	public string MetadataAddress { get; set; }

	/// <summary>
	/// Set to true to retrieve claims from the user info endpoint 
	/// </summary>
	public bool RetrieveClaimsFromUserInfoEndpoint { get; set; } = true;

	/// <summary>
	/// Additional scope to get
	/// </summary>
	[Required]
	public string[] AdditionalScopes { get; set; } = Array.Empty<string>();

}
