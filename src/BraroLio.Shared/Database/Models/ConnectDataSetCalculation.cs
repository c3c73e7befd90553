using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using Finbuckle.MultiTenant;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// A data set calculation is similar to a calculation, but its calculation is evaluated in the scope of a data set
/// </summary>
[MultiTenant]
public class ConnectDataSetCalculation : ICalculation, ISoftDeletable, IColumn
{
	/// <summary>
	/// ID of the calculation
	/// </summary>
	public int Id { get; set; }

	/// <summary>
	/// Gets the unique key
	/// </summary>
	public string Key => $"ds_calc_{Id}";

	/// <summary>
	/// The id of the data set, this calculation belongs to
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	public int DataSetId { get; set; }

	/// <inheritdoc />
	[Required(ErrorMessage = "EMPTY")]
	public string Name { get; set; }

	/// <inheritdoc />
	public bool NameKey { get; set; }

	/// <inheritdoc />
	public bool IsList { get; set; }

	/// <inheritdoc />
	[Required(ErrorMessage = "EMPTY")]
	public string CalculationString { get; set; }

	/// <inheritdoc />
	public DataType Type { get; set; }

	/// <inheritdoc />
	[Required(ErrorMessage = "EMPTY")]
	public string DefaultValue { get; set; }


	/// <inheritdoc />
	public bool Global => true;

	/// <summary>
	/// Value indicating whether the <see cref="ConnectDataSetCalculation"/> was deleted.
	/// </summary>
	public bool IsDeleted { get; set; }

	/// <summary>
	/// Date on which the <see cref="ConnectDataSetCalculation"/> was marked as deleted.
	/// </summary>
	public DateTime DeleteDate { get; set; }

	/// <summary>
	/// Tenant ID for this object
	/// </summary>
	[JsonIgnore]
	public string TenantId { get; set; }
}
