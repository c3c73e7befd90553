/*
 * Tests DataRenameManager, which turns key-named tables and columns (base_1, base_1.col_1,
 * child_3.col_7) into the display names of a ConnectDataSet's structures. ConnectDataSet builds
 * that naming source and Table builds raw input tables. The tests cover renamed tables, connector
 * and editor columns, nested child tables, numeric suffixes on name clashes, and the opposite
 * direction, where bare column keys gain a structure prefix.
 */
using System.Data;
using BraroLio.Shared;
using BraroLio.Shared.Database.Models;
using Xunit;

namespace BraroLio.Tests.Shared;

public class DataRenameManagerTests
{
    /// <summary>
    /// Table "Agents" with base structure 1 (Name, Calls, editor column 1 Comment) and its child
    /// structure 3 "CallList" (col_7 Duration).
    /// </summary>
    private static ConnectDataSet ConnectDataSet()
    {
        // Editor column 1 is what a "decol_1" key resolves to, here "Comment".
        var structure = SharedTestData.BaseStructure(
            [new Column { Id = 1, Name = "Name" }, new Column { Id = 2, Name = "Calls" }],
            [new() { Id = 1, Name = "Comment" }]);
        // Target 3 makes the "child_3" key resolve to "CallList", and its column 7 to "Duration".
        structure.Targets.Add(new ConnectDataTableDataStructure
        {
            Id = 3,
            Name = "CallList",
            Type = ConnectDataTableDataStructureType.Child,
            ConnectorDataStructure = new ConnectorDataStructure { DataStructure = new DataStructure { Columns = [new Column { Id = 7, Name = "Duration" }] } }
        });
        var dataSet = new ConnectDataSet();
        dataSet.DataTables.Add(structure.DataTable);
        return dataSet;
    }

    private static DataTable Table(string name, params string[] columns)
    {
        var table = new DataTable(name);
        foreach (var column in columns)
            table.Columns.Add(column, column.Contains("child_") && !column.Contains("col_") ? typeof(DataTable) : typeof(object));
        return table;
    }

    [Fact]
    public void RenameDataSet_RenamesTablesColumnsAndNestedChildTables()
    {
        var child = Table("child_3", "child_3.col_7");
        child.Rows.Add(90.0);
        // timeOfLastReceivedUpdate matches no key and is expected to keep its name.
        var table = Table("base_1", "base_1.col_1", "base_1.decol_1", "base_1.child_3", "timeOfLastReceivedUpdate");
        table.Rows.Add("ann", "late", child, "now");
        var dataSet = new DataSet("set");
        dataSet.Tables.Add(table);
        // unknown_9 matches no structure, so the result holds only the Agents table.
        dataSet.Tables.Add(Table("unknown_9", "col_1"));

        var renamed = DataRenameManager.RenameDataSet(dataSet, ConnectDataSet());

        var agents = Assert.Single(renamed.Tables.Cast<DataTable>());
        Assert.Equal("Agents", agents.TableName);
        // Calls is absent because the input has no col_2 column; decol_1 becomes Comment and
        // child_3 becomes CallList.
        Assert.Equal(["Name", "Comment", "CallList", "timeOfLastReceivedUpdate"], agents.Columns.Cast<DataColumn>().Select(x => x.ColumnName));
        Assert.Equal(["ann", "late"], agents.Rows[0].ItemArray.Take(2));
        var calls = (DataTable)agents.Rows[0]["CallList"];
        Assert.Equal("CallList", calls.TableName);
        // Inside the nested table the column takes the renamed table name as its prefix.
        Assert.Equal(90.0, calls.Rows[0]["CallList.Duration"]);
        // The input table keeps its name and the very same child object, so renaming works on new
        // tables, not on the source.
        Assert.Equal("base_1", table.TableName);
        Assert.Same(child, table.Rows[0]["base_1.child_3"]);
    }

    /// <summary>
    /// Base structures 1 and 2 both belong to table "Agents"; the source's own "Agents" table is
    /// left out and takes no name.
    /// </summary>
    [Fact]
    public void RenameDataSet_AppendsASuffixOnNameCollisions()
    {
        var connectDataSet = ConnectDataSet();
        var table = connectDataSet.DataTables[0];
        // A second base structure on the same "Agents" table, with no name of its own.
        table.DataStructures.Add(new ConnectDataTableDataStructure { Id = 2, Type = ConnectDataTableDataStructureType.Base, DataTable = table });
        var dataSet = new DataSet();
        dataSet.Tables.Add(Table("Agents"));
        // The unkeyed "Name" column keeps its name. a.col_1, b.col_2 and c.col_2 resolve by their
        // col_ id whatever precedes the dot, so they clash with Name and with each other.
        dataSet.Tables.Add(Table("base_1", "Name", "a.col_1", "b.col_2", "c.col_2"));
        dataSet.Tables.Add(Table("base_2"));

        var renamed = DataRenameManager.RenameDataSet(dataSet, connectDataSet);

        // Both base_1 and base_2 map to Agents; the second one receives the "_1" suffix.
        Assert.Equal(["Agents", "Agents_1"], renamed.Tables.Cast<DataTable>().Select(x => x.TableName));
        // a.col_1 becomes Name_1 because Name is taken; b.col_2 takes Calls and c.col_2 gets
        // Calls_1.
        Assert.Equal(["Name", "Name_1", "Calls", "Calls_1"], renamed.Tables[0].Columns.Cast<DataColumn>().Select(x => x.ColumnName));
    }

    [Fact]
    public void RenameDataTableWithDataTableDataStructure_PrefixesTheStructureKey()
    {
        var structure = SharedTestData.BaseStructure();
        // The table name plays no part; only the column names are rewritten.
        var table = Table("7", "col_1", "base_1.col_2", "timeOfLastReceivedUpdate");

        DataRenameManager.RenameDataTableWithDataTableDataStructure(table, structure);

        // Bare keys gain the "base_1." prefix, an already prefixed column is left alone, and
        // timeOfLastReceivedUpdate is untouched.
        Assert.Equal(["base_1.col_1", "base_1.col_2", "timeOfLastReceivedUpdate"], table.Columns.Cast<DataColumn>().Select(x => x.ColumnName));
        // The single-name variant returns the prefixed key as a string without needing a table.
        Assert.Equal("base_1.col_5", DataRenameManager.GetRenamedDataColumnWithDataTableDataStructure("col_5", structure));
    }
}
