using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using Finbuckle.MultiTenant;
using System.Text.Json.Serialization;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// A cloudifier cluster
/// </summary>
[MultiTenant]
public class CloudifierCluster : ISoftDeletable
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
	/// Cloudifiers belonging to this cluster
	/// </summary>
	public List<Cloudifier> Cloudifiers { get; set; }

	/// <summary>
	/// Value indicating whether the <see cref="CloudifierCluster"/> was deleted.
	/// </summary>
	public bool IsDeleted { get; set; }

	/// <summary>
	/// Date on which the <see cref="CloudifierCluster"/> was marked as deleted.
	/// </summary>
	public DateTime DeleteDate { get; set; }

	/// <summary>
	/// The tenant id
	/// </summary>
	public string TenantId { get; set; }

}
