/*
 * Builds the one graph that most database tests start from and saves it in a single SaveChanges,
 * leaving the entities in public fields so tests can read their generated ids. Structures are
 * built bottom-up, since a DataStructure column must point at a structure that already exists.
 */
using BraroLio.Shared.Database;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DataManipulation.DataEditing;
using System.Text.Json;

namespace BraroLio.Tests.Database;

/// <summary>
/// One connector whose structure "parent" nests "child" nests "grand" through DataStructure
/// columns, and a data set whose table reads "parent" as its base with "child" as a child target.
/// The editor row's value is a JsonElement, as a request body's object value arrives.
/// </summary>
public class Seed
{
    /// <summary>
    /// Fields rather than properties; after Create they hold the saved entities with their database
    /// ids.
    /// </summary>
    public Connector Connector;
    public ConnectorDataStructure ParentCds, ChildCds;
    public DataStructure Parent, Child, Grand;
    public Column Amount, Items, Price, GrandColumn, Level;
    public ConnectDataSet DataSet;
    public ConnectDataTable Table;
    public ConnectDataTableDataStructure Base, ChildTarget;

    public static Seed Create(BraroLioDbContext context)
    {
        var s = new Seed();
        // "grand" is built first, then "child" with a column pointing at it, then "parent" with a
        // column pointing at "child".
        s.Level = Col("level", DataType.Number);
        s.Grand = new DataStructure { Name = "grand", Columns = { s.Level } };
        s.Price = Col("price", DataType.Number);
        s.GrandColumn = Col("grand", DataType.DataStructure, s.Grand);
        s.Child = new DataStructure { Name = "child", Columns = { s.Price, s.GrandColumn } };
        s.Amount = Col("amount", DataType.Number);
        s.Items = Col("items", DataType.DataStructure, s.Child);
        s.Parent = new DataStructure { Name = "parent", Columns = { s.Amount, s.Items, Col("name", DataType.Text) } };

        // The "query" property is a plain string stored in the connector data structure's
        // Properties.
        s.ParentCds = new ConnectorDataStructure { DataStructure = s.Parent, Properties = { ["query"] = "SELECT 1" } };
        s.ChildCds = new ConnectorDataStructure { DataStructure = s.Child };
        s.Connector = new Connector { ConnectorDataStructures = { s.ParentCds, s.ChildCds } };

        var note = new DataEditorColumn { Name = "note", Type = DataType.Text };
        // Base holds the editor column "note" and one row whose value is set for that column; the
        // value's Id is a new Guid string set here.
        s.Base = new ConnectDataTableDataStructure
        {
            Name = "base", ConnectorDataStructure = s.ParentCds, Type = ConnectDataTableDataStructureType.Base,
            DataEditorColumns = new() { note },
            DataEditorRows = new() { new DataEditorRow { DataEditorRowValues = { new DataEditorRowValue { Id = Guid.NewGuid().ToString(), DataEditorColumn = note, Value = JsonSerializer.SerializeToElement("hello") } } } }
        };
        // ChildTarget takes its rows from Base's "items" column, which is what links it as a child
        // target.
        s.ChildTarget = new ConnectDataTableDataStructure
        {
            Name = "items", ConnectorDataStructure = s.ChildCds, Type = ConnectDataTableDataStructureType.Child,
            SourceDataStructure = s.Base, SourceColumn = s.Items
        };
        s.Table = new ConnectDataTable { Name = "calls", DataStructures = { s.Base, s.ChildTarget } };
        s.DataSet = new ConnectDataSet { Name = "set", DataTables = { s.Table } };

        // Adding the connector and the data set brings along every entity they reach, and one
        // SaveChanges writes them all.
        context.Connectors.Add(s.Connector);
        context.DataSets.Add(s.DataSet);
        context.SaveChanges();
        return s;
    }

    /// <summary>
    /// OriginalName is set equal to Name.
    /// </summary>
    private static Column Col(string name, DataType type, DataStructure child = null) =>
        new() { Name = name, OriginalName = name, Type = type, ChildDataStructure = child };
}
