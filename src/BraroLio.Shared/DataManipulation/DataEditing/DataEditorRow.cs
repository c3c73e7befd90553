using BraroLio.Shared.Database.Models;
using Finbuckle.MultiTenant;
using Newtonsoft.Json;

namespace BraroLio.Shared.DataManipulation.DataEditing;

/// <summary>
/// An additional row added to the data of a data table data structure.
/// </summary>
[MultiTenant]
public class DataEditorRow
{
    public int Id { get; set; }

    public int DataTableDataStructureId { get; set; }

    [JsonIgnore]
    public ConnectDataTableDataStructure DataTableDataStructure { get; set; }

    public List<DataEditorRowValue> DataEditorRowValues { get; set; } = new List<DataEditorRowValue>();
}
