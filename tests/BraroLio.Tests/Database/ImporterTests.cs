/*
 * Runs Importer.ImportDataStructures for one tenant holding an existing "queues" structure while
 * another tenant holds an "agents" structure. The test checks that structures are matched by name
 * within the tenant only, that the DTOs' ids are not reused, and that only missing columns are
 * added.
 */
using BraroLio.Shared;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace BraroLio.Tests.Database;

[Collection("Database")]
public class ImporterTests
{
    private readonly DatabaseFixture _db;

    public ImporterTests(DatabaseFixture db)
    {
        _db = db;
    }

    /// <summary>
    /// Columns get explicit ids and SystemColumn true, so the test can check that neither is copied
    /// over.
    /// </summary>
    private static Column Col(string name, int id = 0) => new() { Id = id, Name = name, OriginalName = name, Type = DataType.Text, SystemColumn = true };

    [Fact]
    public void Import_adds_new_structures_reuses_existing_ones_by_name_and_adds_only_missing_columns()
    {
        var tenant = DatabaseFixture.NewTenant();
        int queuesId;
        using (var context = _db.Context(tenant))
        {
            var queues = new DataStructure { Name = "queues", Columns = { Col("name") } };
            context.DataStructures.Add(queues);
            context.SaveChanges();
            queuesId = queues.Id;
        }
        // The same names in another tenant are no match for this one.
        using (var other = _db.Context(DatabaseFixture.NewTenant()))
        {
            other.DataStructures.Add(new DataStructure { Name = "agents", Columns = { Col("id") } });
            other.SaveChanges();
        }

        using (var context = _db.Context(tenant))
        {
            // "queues" matches the existing structure by name and gains only "waiting". "agents"
            // is new in this tenant, and its duplicate "state" is expected to be added once.
            new Importer(context, _db.Mapper).ImportDataStructures(new List<DataStructureDTO>
            {
                new() { Id = 500, Name = "queues", Columns = { Col("name", 900), Col("waiting", 901) } },
                new() { Id = 501, Name = "agents", SystemKey = "Mock.agents", Columns = { Col("id", 902), Col("state", 903), Col("state", 904) } }
            });
        }

        using var read = _db.Context(tenant);
        var structures = read.DataStructures.Include(x => x.Columns).OrderBy(x => x.Name).ToList();
        Assert.Equal(new[] { "agents", "queues" }, structures.Select(x => x.Name));
        Assert.Equal(queuesId, structures[1].Id);
        Assert.Equal(new[] { "name", "waiting" }, structures[1].Columns.Select(x => x.Name).OrderBy(x => x));
        Assert.Equal("Mock.agents", structures[0].SystemKey);
        // The new structure gets its own id instead of the DTO's 501.
        Assert.NotEqual(501, structures[0].Id);
        Assert.Equal(new[] { "id", "state" }, structures[0].Columns.Select(x => x.Name).OrderBy(x => x));
        // The DTO column ids 900 to 904 are not carried over; the check relies on generated ids
        // staying below 900.
        Assert.All(structures.SelectMany(x => x.Columns), c => Assert.True(c.Id < 900));
        // The added "state" column comes in with SystemColumn false even though its DTO set it
        // true.
        Assert.False(structures[0].Columns.Single(x => x.Name == "state").SystemColumn);
    }
}
