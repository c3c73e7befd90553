/*
 * Checks the DatabaseHelpers queries that load connectors and data table structures against the
 * shared PostgreSQL schema. Each test seeds a fresh tenant through Seed on one context and reads
 * through a second one, so every nested object asserted must come from the helper's own loading.
 * The assertions walk ChildDataStructure links column by column to show how many levels each
 * helper brings back. Further tests cover status filtering along target chains, column lists with
 * and without merges, and cloning.
 */
using BraroLio.Shared;
using BraroLio.Shared.Database.Aggregation;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DataManipulation.DataEditing;
using BraroLio.Shared.Models;
using Xunit;

namespace BraroLio.Tests.Database;

/// <summary>
/// Joining the "Database" collection makes xUnit pass the one DatabaseFixture to this class and
/// keeps it from running in parallel with the other classes of that collection.
/// </summary>
[Collection("Database")]
public class DatabaseHelpersTests
{
    private readonly DatabaseFixture _db;

    public DatabaseHelpersTests(DatabaseFixture db)
    {
        _db = db;
    }

    /// <summary>
    /// Single throws when the structure has no column with that id, as when a level was not loaded,
    /// so a missing include fails the test here rather than later on a null.
    /// </summary>
    private static Column Find(DataStructure structure, int columnId) => structure.Columns.Single(x => x.Id == columnId);

    [Fact]
    public async Task Connectors_come_with_their_structures_columns_and_nested_child_structures()
    {
        var tenant = DatabaseFixture.NewTenant();
        var seed = Seed.Create(_db.Context(tenant));
        using var context = _db.Context(tenant);

        // The fresh tenant holds exactly one connector, so Assert.Single also shows that
        // connectors of other tests' tenants are filtered out.
        var connector = Assert.Single(await DatabaseHelpers.GetConnectorsWithDatastructures(context));
        var parent = connector.ConnectorDataStructures.Single(x => x.Id == seed.ParentCds.Id).DataStructure;
        // Parent's "items" column leads to "child", whose "grand" column leads to "grand" with its
        // single "level" column: three levels below the connector.
        var child = Find(parent, seed.Items.Id).ChildDataStructure;
        Assert.Equal("child", child.Name);
        Assert.Equal("level", Find(child, seed.GrandColumn.Id).ChildDataStructure.Columns.Single().Name);

        var byId = await DatabaseHelpers.GetConnectorByIdWithDataStructures(context, seed.Connector.Id);
        Assert.Equal(2, byId.ConnectorDataStructures.Count);
        // An id 1000 past the seeded one matches nothing, and the helper is expected to return
        // null rather than throw.
        Assert.Null(await DatabaseHelpers.GetConnectorByIdWithDataStructures(context, seed.Connector.Id + 1000));

        var cds = await DatabaseHelpers.GetConnectorDataStructureByIdWithDataStructures(context, seed.ChildCds.Id);
        // Loading starts at ChildCds here, yet the "grand" structure below it still comes back
        // with its name.
        Assert.Equal("grand", Find(cds.DataStructure, seed.GrandColumn.Id).ChildDataStructure.Name);
        Assert.Equal("SELECT 1", seed.ParentCds.Properties["query"].ToString());

        // The result is connectors, so the one connector is listed once even though ParentCds
        // reaches "level" through items and grand as well as ChildCds through grand.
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
        // ChildTarget is the only structure whose source is Base, so it is Base's one target.
        var target = Assert.Single(byId.Targets);
        Assert.Equal(seed.ChildTarget.Id, target.Id);
        Assert.Equal("grand", Find(Find(byId.ConnectorDataStructure.DataStructure, seed.Items.Id).ChildDataStructure, seed.GrandColumn.Id).ChildDataStructure.Name);
        Assert.Equal("grand", Find(target.ConnectorDataStructure.DataStructure, seed.GrandColumn.Id).ChildDataStructure.Name);

        // Only Base comes back at the top level for the table; ChildTarget appears under Base's
        // Targets instead.
        var byTable = Assert.Single(await DatabaseHelpers.GetDataStructuresAsync(context, seed.Table.Id));
        Assert.Equal(seed.Base.Id, byTable.Id);
        Assert.Equal("child", Find(byTable.ConnectorDataStructure.DataStructure, seed.Items.Id).ChildDataStructure.Name);
        Assert.Equal("grand", Find(byTable.Targets.Single().ConnectorDataStructure.DataStructure, seed.GrandColumn.Id).ChildDataStructure.Name);
        var value = byTable.DataEditorRows.Single().DataEditorRowValues.Single();
        // The value was stored from JsonSerializer.SerializeToElement("hello") and comes back as
        // JSON text, quotes included.
        Assert.Equal("\"hello\"", value.Value);
        Assert.Equal("note", byTable.DataEditorColumns.Single().Name);
    }

    [Fact]
    public async Task A_status_reaches_every_level_of_the_target_chain()
    {
        var tenant = DatabaseFixture.NewTenant();
        var seed = Seed.Create(_db.Context(tenant));
        int deletedId;
        using (var context = _db.Context(tenant))
        {
            // A merge into the child target, two levels below the base, removed again.
            var deleted = new ConnectDataTableDataStructure
            {
                Name = "removed", DataTableId = seed.Table.Id, ConnectorDataStructureId = seed.ChildCds.Id,
                Type = ConnectDataTableDataStructureType.Merge, SourceDataStructureId = seed.ChildTarget.Id
            };
            // Saving first gives the merge an id to look for; the Remove then soft-deletes it, as
            // DbContextTests shows.
            context.DataTableDataStructures.Add(deleted);
            context.SaveChanges();
            deletedId = deleted.Id;
            context.DataTableDataStructures.Remove(deleted);
            context.SaveChanges();
        }

        using var read = _db.Context(tenant);
        var all = Assert.Single(await DatabaseHelpers.GetDataStructuresAsync(read, seed.Table.Id, EntityStatus.All));
        // With EntityStatus.All the chain Base, then ChildTarget, then the removed merge is loaded
        // to the third level.
        Assert.Equal(deletedId, Assert.Single(Assert.Single(all.Targets).Targets).Id);
        var active = Assert.Single(await DatabaseHelpers.GetDataStructuresAsync(read, seed.Table.Id));
        // The default status drops the soft-deleted merge from ChildTarget's targets.
        Assert.Empty(Assert.Single(active.Targets).Targets);
    }

    [Fact]
    public async Task Columns_list_a_merges_editor_column_once_and_only_with_merges()
    {
        var tenant = DatabaseFixture.NewTenant();
        var seed = Seed.Create(_db.Context(tenant));
        using (var context = _db.Context(tenant))
        {
            // A merge sourced from Base, with its own editor column, on the child connector
            // structure.
            context.DataTableDataStructures.Add(new ConnectDataTableDataStructure
            {
                Name = "merged", DataTableId = seed.Table.Id, ConnectorDataStructureId = seed.ChildCds.Id,
                Type = ConnectDataTableDataStructureType.Merge, SourceDataStructureId = seed.Base.Id,
                DataEditorColumns = new() { new DataEditorColumn { Name = "comment", Type = DataType.Text } }
            });
            context.SaveChanges();
        }

        using var read = _db.Context(tenant);
        var structure = Assert.Single(await DatabaseHelpers.GetDataStructuresAsync(read, seed.Table.Id));

        // The merge adds child's columns prefixed with its name ("merged.price", "merged.grand")
        // and its editor column "comment" once, unprefixed. The child target "items" adds no
        // columns.
        Assert.Equal(new[] { "amount", "comment", "items", "merged.grand", "merged.price", "name", "note" }, structure.GetColumns().Select(x => x.Name).Order());
        // With false the merge's columns and its editor column are left out, leaving base's
        // columns and the "note" editor column.
        Assert.Equal(new[] { "amount", "items", "name", "note" }, structure.GetColumns(false).Select(x => x.Name).Order());
    }

    [Fact]
    public async Task Clones_of_a_loaded_structure_and_column_keep_editor_aggregation_and_dictionary_settings()
    {
        var tenant = DatabaseFixture.NewTenant();
        var seed = Seed.Create(_db.Context(tenant));
        // The key is "col_" and the column id, such as "col_17" for an Amount id of 17.
        var countKey = $"col_{seed.Amount.Id}";
        using (var context = _db.Context(tenant))
        {
            var stored = context.DataTableDataStructures.Single(x => x.Id == seed.Base.Id);
            stored.AggregationCountColumnKey = countKey;
            stored.AggregationColumns = new() { new AggregationColumn { Name = "calls", ColumnKey = countKey } };
            // These settings are written through a tracked context and saved, so the clone below
            // sees them only if loading and cloning both carry them.
            context.Columns.Single(x => x.Id == seed.Amount.Id).IsDictionary = true;
            context.SaveChanges();
        }

        using var read = _db.Context(tenant);
        var clone = Assert.Single(await DatabaseHelpers.GetDataStructuresAsync(read, seed.Table.Id)).Clone();

        Assert.Equal("note", Assert.Single(clone.DataEditorColumns).Name);
        Assert.Equal("\"hello\"", Assert.Single(Assert.Single(clone.DataEditorRows).DataEditorRowValues).Value);
        Assert.Equal(countKey, clone.AggregationCountColumnKey);
        Assert.Equal("calls", Assert.Single(clone.AggregationColumns).Name);
        // The column is cloned on its own as well, so IsDictionary has to survive Column.Clone
        // too.
        Assert.True(Find(clone.ConnectorDataStructure.DataStructure, seed.Amount.Id).Clone().IsDictionary);
    }
}
