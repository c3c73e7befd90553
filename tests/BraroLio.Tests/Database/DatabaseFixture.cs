using AutoMapper;
using BraroLio.Modules;
using BraroLio.Shared;
using BraroLio.Shared.Database;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Interfaces;
using Finbuckle.MultiTenant;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace BraroLio.Tests.Database;

/// <summary>
/// The PostgreSQL database of these tests (BRAROLIO_PG, default the brarolio_tests database of the
/// server that .ci/services/postgres.sh starts), dropped and created anew with EnsureCreated once
/// per run. Each test works in a tenant of its own, so the tests share the schema but not rows.
/// </summary>
public class DatabaseFixture : IDisposable
{
    public static string ConnectionString =>
        Environment.GetEnvironmentVariable("BRAROLIO_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=brarolio;Password=brarolio;Database=brarolio_tests";

    private readonly NpgsqlDataSource _dataSource;

    public DbContextOptions<BraroLioDbContext> Options { get; }

    public IMapper Mapper { get; } = new MapperConfiguration(c => c.AddProfile<MappingProfile>()).CreateMapper();

    /// <summary>The modules manager the hub would hand in: its base assembly (this one) holds ModuleNotesRegistrar.</summary>
    public IModulesManager Modules { get; } = new ModulesManager(typeof(DatabaseFixture));

    public DatabaseFixture()
    {
        _dataSource = new NpgsqlDataSourceBuilder(ConnectionString).EnableDynamicJson().Build();
        Options = new DbContextOptionsBuilder<BraroLioDbContext>().UseNpgsql(_dataSource).Options;

        using var context = Context("main");
        context.Database.EnsureDeleted();
        context.Database.EnsureCreated();
    }

    public static string NewTenant() => "t" + Guid.NewGuid().ToString("N");

    /// <summary>A context of the given tenant, set through SetTenant (or resolved from the services when tenantId is null).</summary>
    public BraroLioDbContext Context(string tenantId, IServiceProvider services = null)
    {
        var context = new BraroLioDbContext(Options, services ?? new ServiceCollection().BuildServiceProvider(), Mapper, Modules);
        if (tenantId != null)
            context.SetTenant(new Tenant { Id = tenantId, Identifier = tenantId });
        return context;
    }

    public void Dispose() => _dataSource.Dispose();
}

[CollectionDefinition("Database")]
public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
{
}

/// <summary>An entity that a module brings, soft-deletable and per tenant.</summary>
[MultiTenant]
public class ModuleNote : ISoftDeletable
{
    public int Id { get; set; }
    public string Text { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime DeleteDate { get; set; }
}

public class ModuleNotesRegistrar : IEntityRegistrar
{
    public void RegisterEntities(ModelBuilder modelBuilder) => modelBuilder.Entity<ModuleNote>().ToTable("ModuleNotes");
}
