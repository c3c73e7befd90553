using BraroLio.Shared.Interfaces;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// Represents a column as the union of columns from a data strucutre instance extended with data editor columns
/// </summary>
public class DataTableDataStructureColumn : Column, IColumn
{
	/// <summary>
	/// Unique key of the data structure instance plus structure key appended
	/// </summary>
	public new string Key { get; set; }
}
