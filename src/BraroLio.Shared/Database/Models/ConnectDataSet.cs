using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using Finbuckle.MultiTenant;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// A data set is a collection of one or more datastructures and its relations
/// </summary>
[MultiTenant]
public class ConnectDataSet : ISoftDeletable
{
	/// <summary>
	/// ID of the data set
	/// </summary>
	public int Id { get; set; }

	/// <summary>
	/// Name of the ConnectDataSet
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	[StringLength(1000)]
	public string Name { get; set; }

	/// <summary>
	/// Gets the tables for this data set
	/// </summary>
	public List<ConnectDataTable> DataTables { get; set; } = new List<ConnectDataTable>();

	/// <summary>
	/// Gets the calculations for this data set
	/// </summary>
	public List<ConnectDataSetCalculation> Calculations { get; set; } = new List<ConnectDataSetCalculation>();

	/// <summary>
	/// Value indicating whether the <see cref="ConnectDataSet"/> was deleted.
	/// </summary>
	public bool IsDeleted { get; set; }

	/// <summary>
	/// Date on which the <see cref="ConnectDataSet"/> was marked as deleted.
	/// </summary>
	public DateTime DeleteDate { get; set; }

	/// <summary>
	/// Tenant ID for this object
	/// </summary>
	[JsonIgnore]
	public string TenantId { get; set; }

	/// <summary>
	/// Gets or sets the type of the DataSet
	/// </summary>
	public DataRetrievalType Type { get; set; }
}
