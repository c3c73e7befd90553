using BraroLio.Shared.DataManipulation.Aggregation.Aggregates;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Models;
using System.ComponentModel.DataAnnotations;
using System.Data;

namespace BraroLio.Shared.Database.Aggregation;

/// <summary>
/// Represents a column in an aggregation result
/// </summary>
public class AggregationColumn
{
	/// <summary>
	/// Unique, random string to identify the aggregation column, not nessessarily unique across aggregation columns
	/// </summary>
	public string? Id { get; set; }

	/// <summary>
	/// Display name of the aggregation column
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	public string Name { get; set; } = "";

	/// <summary>
	/// The type of the aggregation column
	/// </summary>
	[Required(ErrorMessage = "EMPTY")]
	public AggregationColumnType Type { get; set; }

	/// <summary>
	/// The column key, if the source is a data structure column
	/// </summary>
	public string? ColumnKey { get; set; }

	/// <summary>
	/// The aggregate function to apply, if the source is a data structure column
	/// </summary>
	public AggregationFunction? Function { get; set; }

	/// <summary>
	/// The filters to be evaluated for this column, if the source is a data structure column
	/// </summary>
	public List<FilterRow> Filter { get; set; } = new List<FilterRow>();

	/// <summary>
	/// The data type of the aggregation column
	/// </summary>
	public Models.DataType? DataType { get; set; }

	/// <summary>
	/// Is the value of the column a section value with an interval type, if the source is a grouping interval
	/// </summary>
	public bool IsSection { get; set; }

	/// <summary>
	/// The sequential column position, i.e. 0 for the first column
	/// </summary>
	public int Index { get; set; }

	/// <summary>
	/// Function that returns the value in a row, if the source is any
	/// </summary>
	public Func<DataRow, string, object?>? ValueFunction { get; set; }

	/// <summary>
	/// List of mappings from a grouping interval to another value
	/// </summary>
	public List<AggregationColumnIntervalMappingItem>? IntervalMapping { get; set; }
}

/// <summary>
/// A mapping from a grouping interval to another value
/// </summary>
public class AggregationColumnIntervalMappingItem
{
	/// <summary>
	/// Interval of the value
	/// </summary>
	public AggregateInterval Interval { get; set; }

	/// <summary>
	/// Value that belongs to the grouping interval
	/// </summary>
	public string? Value { get; set; }
}
