using BraroLio.Shared;
using BraroLio.Shared.Database.Models;
using Xunit;

namespace BraroLio.Tests.Database;

[Collection("Database")]
public class DatabaseHelpersTests
{
    private readonly DatabaseFixture _db;

    public DatabaseHelpersTests(DatabaseFixture db)
    {
        _db = db;
    }

    private static Column Find(DataStructure structure, int columnId) => structure.Columns.Single(x => x.Id == columnId);

    [Fact]
    public async Task Connectors_come_with_their_structures_columns_and_nested_child_structures()
    {
        var tenant = DatabaseFixture.NewTenant();
        var seed = Seed.Create(_db.Context(tenant));
        using var context = _db.Context(tenant);

        var connector = Assert.Single(await DatabaseHelpers.GetConnectorsWithDatastructures(context));
        var parent = connector.ConnectorDataStructures.Single(x => x.Id == seed.ParentCds.Id).DataStructure;
        var child = Find(parent, seed.Items.Id).ChildDataStructure;
        Assert.Equal("child", child.Name);
        Assert.Equal("level", Find(child, seed.GrandColumn.Id).ChildDataStructure.Columns.Single().Name);

        var byId = await DatabaseHelpers.GetConnectorByIdWithDataStructures(context, seed.Connector.Id);
        Assert.Equal(2, byId.ConnectorDataStructures.Count);
        Assert.Null(await DatabaseHelpers.GetConnectorByIdWithDataStructures(context, seed.Connector.Id + 1000));

        var cds = await DatabaseHelpers.GetConnectorDataStructureByIdWithDataStructures(context, seed.ChildCds.Id);
        Assert.Equal("grand", Find(cds.DataStructure, seed.GrandColumn.Id).ChildDataStructure.Name);
        Assert.Equal("SELECT 1", seed.ParentCds.Properties["query"].ToString());

        Assert.Single(await DatabaseHelpers.GetConnectorsWithDataStructuresUsingColumn(context, seed.Level.Id));
        Assert.Empty(await DatabaseHelpers.GetConnectorsWithDataStructuresUsingColumn(context, seed.Level.Id + 1000));
    }

    [Fact]
    public async Task Data_table_structures_by_id_and_by_data_table_come_with_targets_editor_rows_and_child_structures()
    {
        var tenant = DatabaseFixture.NewTenant();
        var seed = Seed.Create(_db.Context(tenant));
        using var context = _db.Context(tenant);

        var byId = await DatabaseHelpers.GetDataStructureAsync(context, seed.Base.Id);
        var target = Assert.Single(byId.Targets);
        Assert.Equal(seed.ChildTarget.Id, target.Id);
        Assert.Equal("grand", Find(Find(byId.ConnectorDataStructure.DataStructure, seed.Items.Id).ChildDataStructure, seed.GrandColumn.Id).ChildDataStructure.Name);
        Assert.Equal("grand", Find(target.ConnectorDataStructure.DataStructure, seed.GrandColumn.Id).ChildDataStructure.Name);

        var byTable = Assert.Single(await DatabaseHelpers.GetDataStructuresAsync(context, seed.Table.Id));
        Assert.Equal(seed.Base.Id, byTable.Id);
        Assert.Equal("child", Find(byTable.ConnectorDataStructure.DataStructure, seed.Items.Id).ChildDataStructure.Name);
        Assert.Equal("grand", Find(byTable.Targets.Single().ConnectorDataStructure.DataStructure, seed.GrandColumn.Id).ChildDataStructure.Name);
        var value = byTable.DataEditorRows.Single().DataEditorRowValues.Single();
        Assert.Equal("\"hello\"", value.Value);
        Assert.Equal("note", byTable.DataEditorColumns.Single().Name);
    }
}
