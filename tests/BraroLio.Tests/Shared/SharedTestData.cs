using System.Data;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DataManipulation.DataEditing;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Querying;
using BraroLio.Shared.BusinessHoursNS;

namespace BraroLio.Tests.Shared;

/// <summary>
/// One connector structure as the connectors describe it, and the default table the hub builds
/// for it: col_1 Name (Text, key), col_2 Calls (Number), col_3 Talk (Time), col_4 Start
/// (DateTime), col_5 Active (Boolean), col_6 Tags (Text list).
/// </summary>
internal static class SharedTestData
{
    public static List<Column> Columns() =>
    [
        new Column { Id = 1, Name = "Name", OriginalName = "name", Type = DataType.Text, PrimaryKey = true },
        new Column { Id = 2, Name = "Calls", OriginalName = "calls", Type = DataType.Number },
        new Column { Id = 3, Name = "Talk", OriginalName = "talk", Type = DataType.Time },
        new Column { Id = 4, Name = "Start", OriginalName = "start", Type = DataType.DateTime },
        new Column { Id = 5, Name = "Active", OriginalName = "active", Type = DataType.Boolean },
        new Column { Id = 6, Name = "Tags", OriginalName = "tags", Type = DataType.Text, IsList = true },
    ];

    public static Querier Querier() => new(new BusinessHoursOperations());

    public static BaseConnectorHelper ConnectorHelper() => new(Querier());

    public static ConnectDataTableDataStructure BaseStructure(List<Column> columns = null, List<DataEditorColumn> editorColumns = null)
    {
        var table = new ConnectDataTable { Id = 10, Name = "Agents" };
        var structure = new ConnectDataTableDataStructure
        {
            Id = 1,
            Name = "AgentStructure",
            Type = ConnectDataTableDataStructureType.Base,
            DataTable = table,
            ConnectorDataStructure = new ConnectorDataStructure { DataStructure = new DataStructure { Columns = columns ?? Columns() } },
            DataEditorColumns = editorColumns ?? []
        };
        table.DataStructures.Add(structure);
        return structure;
    }

    public static DataTable Table(params (string Name, double Calls, string Talk, string Start, bool Active, string[] Tags)[] rows)
    {
        var table = ConnectorHelper().GetDefaultTable(new ConnectorDataStructureDTO { Id = 7, DataStructure = new DataStructure { Columns = Columns() } });
        // Rows of one agent may repeat, e.g. one per call.
        table.PrimaryKey = [];
        foreach (var row in rows)
            table.Rows.Add(row.Name, row.Calls, TimeSpan.Parse(row.Talk), DateTime.Parse(row.Start), row.Active, row.Tags.ToList());
        return table;
    }
}
