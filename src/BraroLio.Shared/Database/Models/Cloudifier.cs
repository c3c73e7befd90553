using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using Finbuckle.MultiTenant;
using System.Text.Json.Serialization;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// A connection to a cloudifier that syncs the data from an import to a database
/// </summary>
[MultiTenant]
public class Cloudifier: ISoftDeletable
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public int Id { get; set; }

	/// <summary>
	/// Display name
	/// </summary>
	public string Name { get; set; }

	/// <summary>
	/// Get or sets if the Cloudifier is enabled.
	/// Only Cloudifiers that are enabled can be used by the loaders to perform a sync.
	/// A Cloudifier may be disabled for maintenance operations.
	/// </summary>
	public bool Enabled { get; set; }

	/// <summary>
	/// API key for the cloudifier
	/// </summary>
	public string ApiKey { get; set; }

	/// <summary>
	/// The ID of the <see cref="CloudifierCluster"/> the Cloudifier belongs to.
	/// </summary>
	public int ClusterId { get; set; }

	/// <summary>
	/// The <see cref="CloudifierCluster"/> the Cloudifier belongs to.
	/// </summary>
	[JsonIgnore]
	public CloudifierCluster Cluster { get; set; }

	/// <summary>
	/// Value indicating whether the <see cref="Cloudifier"/> was deleted.
	/// </summary>
	public bool IsDeleted { get; set; }

	/// <summary>
	/// Date on which the <see cref="Cloudifier"/> was marked as deleted.
	/// </summary>
	public DateTime DeleteDate { get; set; }

	/// <summary>
	/// The tenant id is hidden from JSON output for Newtonsoft-free serializers only. Because
	/// System.Text.Json is imported, this attribute affects only that serializer.
	/// </summary>
	[JsonIgnore]
	public string TenantId { get; set; }

	/// <inheritdoc/>
	public override bool Equals(object obj)
	{
		// This defers to reference equality, so two Cloudifier instances with the same Id count as
		// different. GetHashCode is not overridden, which keeps hashing consistent with this.
		return base.Equals(obj);
	}
}
