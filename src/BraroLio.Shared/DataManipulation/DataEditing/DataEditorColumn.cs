using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Interfaces;
using Finbuckle.MultiTenant;
using Newtonsoft.Json;

namespace BraroLio.Shared.DataManipulation.DataEditing;

/// <summary>
/// An additional column to edit the data of a data table data structure.
/// </summary>
[MultiTenant]
public class DataEditorColumn : IColumn
{
    public int Id { get; set; }

    /// <summary>
    /// Gets the unique key
    /// </summary>
    public string Key => $"decol_{Id}";

    public string Name { get; set; }
    public bool NameKey { get; set; }
    public bool IsList { get; set; }

    /// <summary>
    /// The data type, only meaningful for calculation columns.
    /// </summary>
    public DataType Type { get; set; }

    public DataEditorColumnType ColumnType { get; set; }

    public int DataTableDataStructureId { get; set; }

    [JsonIgnore]
    public ConnectDataTableDataStructure DataTableDataStructure { get; set; }
}
