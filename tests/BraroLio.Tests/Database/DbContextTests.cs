/*
 * Exercises BraroLioDbContext's tenant filter and stamping, soft delete, module entities, data
 * service notification and JSON-converted dictionaries. Each test writes through one context and
 * reads through fresh ones of chosen tenants, and uses IgnoreQueryFilters where it must see rows
 * the filters hide.
 */
using BraroLio.Shared;
using BraroLio.Shared.BusinessHoursNS.Models.Settings;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BraroLio.Tests.Database;

[Collection("Database")]
public class DbContextTests
{
    private readonly DatabaseFixture _db;

    public DbContextTests(DatabaseFixture db)
    {
        _db = db;
    }

    [Fact]
    public void Saved_entity_gets_the_context_tenant_and_another_tenant_does_not_see_it()
    {
        var tenantA = DatabaseFixture.NewTenant();
        var tenantB = DatabaseFixture.NewTenant();
        using (var a = _db.Context(tenantA))
        {
            a.DataStructures.Add(new DataStructure { Name = "queues" });
            // The explicit tenantB is not kept: the context stamps its own tenant, so readA sees
            // both rows and readB sees none.
            a.DataStructures.Add(new DataStructure { Name = "agents", TenantId = tenantB });
            a.SaveChanges();
        }

        // Both contexts live at once and run the same query: each sees only its own tenant's rows.
        using var readA = _db.Context(tenantA);
        using var readB = _db.Context(tenantB);
        Assert.Equal(new[] { "agents", "queues" }, readA.DataStructures.Select(x => x.Name).OrderBy(x => x).ToArray());
        Assert.All(readA.DataStructures.ToList(), x => Assert.Equal(tenantA, x.TenantId));
        Assert.Empty(readB.DataStructures.ToList());
        // IgnoreQueryFilters lifts the tenant filter, and the Where then counts only tenantA's
        // rows, which shows both were stored under tenantA.
        Assert.Equal(2, readA.DataStructures.IgnoreQueryFilters().Count(x => x.TenantId == tenantA));
    }

    [Fact]
    public void Context_without_a_tenant_works_as_main_and_takes_the_tenant_from_its_services()
    {
        var tenant = DatabaseFixture.NewTenant();
        var services = new ServiceCollection().AddSingleton(new Tenant { Id = tenant, Identifier = tenant }).BuildServiceProvider();
        // With a null tenant the fixture skips SetTenant, so the context takes the Tenant
        // registered in these services.
        using (var scoped = _db.Context(null, services))
        {
            scoped.DataStructures.Add(new DataStructure { Name = "scoped" });
            scoped.SaveChanges();
        }

        using var main = _db.Context(null);
        // Empty services and no SetTenant leave the context on the "main" tenant.
        Assert.Equal("main", main.TenantInfo.Id);
        Assert.DoesNotContain(main.DataStructures.ToList(), x => x.Name == "scoped");
        // Single works because the tenant is fresh and holds only the row saved through the scoped
        // context.
        Assert.Single(_db.Context(tenant).DataStructures.ToList());
    }

    [Fact]
    public void Delete_of_a_soft_deletable_entity_sets_IsDeleted_and_hides_the_row()
    {
        var tenant = DatabaseFixture.NewTenant();
        int id;
        using (var context = _db.Context(tenant))
        {
            var dataSet = new ConnectDataSet { Name = "calls" };
            context.DataSets.Add(dataSet);
            context.SaveChanges();
            id = dataSet.Id;
            // Remove on an ISoftDeletable entity is saved as an update that sets IsDeleted and
            // DeleteDate; the row stays.
            context.DataSets.Remove(dataSet);
            context.SaveChanges();
        }

        using var read = _db.Context(tenant);
        Assert.Empty(read.DataSets.ToList());
        var row = read.DataSets.IgnoreQueryFilters().Single(x => x.Id == id);
        Assert.True(row.IsDeleted);
        // DeleteDate must have been set, not left at DateTime's default.
        Assert.NotEqual(default, row.DeleteDate);
    }

    [Fact]
    public void Removing_a_loaded_data_set_flags_its_tables_and_structures_and_keeps_their_editor_rows()
    {
        var tenant = DatabaseFixture.NewTenant();
        using (var context = _db.Context(tenant))
        {
            // Seeding through the same context leaves the data set, table and structures tracked,
            // so the Remove reaches them.
            var seed = Seed.Create(context);
            context.DataSets.Remove(seed.DataSet);
            context.SaveChanges();
        }

        using var read = _db.Context(tenant);
        Assert.Empty(read.DataTableDataStructures.ToList());
        Assert.True(read.DataTables.IgnoreQueryFilters().Single().IsDeleted);
        // Two structures, Base and ChildTarget, are flagged.
        Assert.Equal(2, read.DataTableDataStructures.IgnoreQueryFilters().Count(x => x.IsDeleted));
        // Editor rows, values and columns stay visible with the filters on, one of each as seeded.
        Assert.Equal(new[] { 1, 1, 1 }, new[] { read.DataEditorRows.Count(), read.DataEditorRowValues.Count(), read.DataEditorColumns.Count() });
    }

    [Fact]
    public void Module_entity_is_added_and_keeps_both_the_tenant_and_the_soft_delete_filter()
    {
        var tenant = DatabaseFixture.NewTenant();
        using (var context = _db.Context(tenant))
        {
            // ModuleNote is mapped only through ModuleNotesRegistrar, which the fixture's modules
            // manager finds in the test assembly.
            context.Set<ModuleNote>().AddRange(new ModuleNote { Text = "kept" }, new ModuleNote { Text = "gone" });
            context.SaveChanges();
            context.Set<ModuleNote>().Remove(context.Set<ModuleNote>().Single(x => x.Text == "gone"));
            context.SaveChanges();
        }

        // The soft-deleted "gone" is hidden, and a fresh tenant sees no notes, so both filters
        // apply to the module entity.
        Assert.Equal(new[] { "kept" }, _db.Context(tenant).Set<ModuleNote>().Select(x => x.Text).ToArray());
        Assert.Empty(_db.Context(DatabaseFixture.NewTenant()).Set<ModuleNote>().ToList());
    }

    [Fact]
    public void Change_to_a_data_set_notifies_the_registered_data_service_and_others_do_not()
    {
        var dataService = new CountingDataService();
        var services = new ServiceCollection().AddSingleton<IDataService>(dataService).BuildServiceProvider();
        using var context = _db.Context(DatabaseFixture.NewTenant(), services);

        context.DataStructures.Add(new DataStructure { Name = "plain" });
        context.SaveChanges();
        // Saving an entity that is not a data set does not call UpdateConnectDataSets.
        Assert.Equal(0, dataService.Updates);

        context.DataSets.Add(new ConnectDataSet { Name = "set" });
        context.SaveChanges();
        Assert.Equal(1, dataService.Updates);

        context.DataSets.Add(new ConnectDataSet { Name = "quiet" });
        // This save skips the notification, so the count stays at 1.
        context.SaveChangesWithoutDataServiceUpdate();
        Assert.Equal(1, dataService.Updates);
    }

    [Fact]
    public void Json_converted_dictionary_comes_back_with_plain_values_and_in_place_changes_are_saved()
    {
        var tenant = DatabaseFixture.NewTenant();
        using (var context = _db.Context(tenant))
        {
            context.BusinessHoursSettings.Add(new BusinessHoursSettings
            {
                Properties = new Dictionary<string, object> { ["department"] = "sales", ["offset"] = 2, ["ratio"] = 0.5, ["open"] = true, ["days"] = new[] { 1, 2 } }
            });
            context.SaveChanges();
            // The change is made inside the dictionary of a tracked entity, and the next
            // SaveChanges has to notice it for 3 to come back.
            context.BusinessHoursSettings.Single().Properties["offset"] = 3;
            context.SaveChanges();
        }

        var properties = _db.Context(tenant).BusinessHoursSettings.Single().Properties;
        Assert.Equal("sales", properties["department"]);
        // JSON numbers without a fraction come back as long, so 3 is read as 3L; 0.5 comes back as
        // double.
        Assert.Equal(3L, properties["offset"]);
        Assert.Equal(0.5, properties["ratio"]);
        Assert.Equal(true, properties["open"]);
        // The int array comes back as a List<object> of longs.
        Assert.Equal(new List<object> { 1L, 2L }, properties["days"]);
    }

    private class CountingDataService : IDataService
    {
        /// <summary>
        /// Counts UpdateConnectDataSets calls for the notification test.
        /// </summary>
        public int Updates { get; private set; }

        public void UpdateConnectDataSets() => Updates++;
    }
}
