using BraroLio.Shared.Interfaces;
using Finbuckle.MultiTenant;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// A source table in a data set
/// </summary>
[MultiTenant]
public class ConnectDataTable : ISoftDeletable
{
	/// <summary>
	/// ID of the table
	/// </summary>
	public int Id { get; set; }

	/// <summary>
	/// Gets the unique key
	/// </summary>
	public string Key => $"table_{Id}";

	/// <summary>
	/// Name of the table
	/// </summary>
	[Required]
	public string Name { get; set; }

	/// <summary>
	/// The id of the data set, this table belongs to
	/// </summary>
	[Required]
	[Range(1, Int32.MaxValue, ErrorMessage = "Please enter a value bigger than {1}")]
	public int DataSetId { get; set; }

	/// <summary>
	/// The data set, this table belongs to
	/// </summary>
	[JsonIgnore]
	public ConnectDataSet DataSet { get; set; }

	/// <summary>
	/// Value indicating whether the data table was deleted.
	/// </summary>
	public bool IsDeleted { get; set; }

	/// <summary>
	/// Date on which the data table was marked as deleted.
	/// </summary>
	public DateTime DeleteDate { get; set; }

	/// <summary>
	/// The tenant id
	/// </summary>
	[JsonIgnore]
	public string TenantId { get; set; }

	/// <summary>
	/// List of data structures describing the data retrieval and manipulation from a datasource
	/// </summary>
	[MinLength(1)]
	[Required]
	public List<ConnectDataTableDataStructure> DataStructures { get; set; } = new List<ConnectDataTableDataStructure>();
}
