/*
 * Runs the application's Entity Framework Core context on top of ASP.NET Core Identity, with
 * Finbuckle multi-tenancy and a soft-delete save pipeline. The model is built from the entity
 * registrars supplied by modules, then soft-delete query filters, then this file's own mappings.
 * Each save stamps tenant ids first, then turns hard deletes of soft-deletable entities (and their
 * loaded dependents) into updates. It then checks for data-set-related entities and writes to the
 * database. After a successful save it asks the data service to refresh, unless one of the
 * WithoutDataServiceUpdate variants was used.
 */
using AutoMapper;
using BraroLio.Modules;
using BraroLio.Shared.AgentDashboards.Models;
using BraroLio.Shared.BusinessHoursNS.Models;
using BraroLio.Shared.BusinessHoursNS.Models.Settings;
using BraroLio.Shared.DataManipulation.DataEditing;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Database.Models.Identity;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Features.CallForward.Models;
using BraroLio.Shared.Features.ChallengeBlock.Models;
using BraroLio.Shared.Features.Shifts.Models;
using BraroLio.Shared.FileManagement.Extensions;
using BraroLio.Shared.Helpers;
using BraroLio.Shared.Interfaces;
using Finbuckle.MultiTenant;
using Finbuckle.MultiTenant.Abstractions;
using Finbuckle.MultiTenant.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BraroLio.Shared.Database;

public class BraroLioDbContext : IdentityDbContext<ApplicationUser>, IMultiTenantDbContext
{
    /// <summary>
    /// Kept so IDataService can be looked up at save time, not at construction.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Null until a Tenant is resolved from DI or passed to SetTenant; while null, TenantInfo falls
    /// back to "main".
    /// </summary>
    private ITenant? _tenant;
    private readonly IMapper _mapper;
    /// <summary>
    /// Source of the IEntityRegistrar instances that add module entities in OnModelCreating.
    /// </summary>
    private readonly IModulesManager _modulesManager;

    public virtual DbSet<ApplicationUserPasswordHistory> ApplicationUserPasswordHistories { get; set; } = null!;

    public virtual DbSet<AuthorizationOptions> AuthorizationOptions { get; set; } = null!;
    
    public virtual DbSet<BusinessHours> BusinessHours { get; set; } = null!;
    
    public virtual DbSet<BusinessHoursSettings> BusinessHoursSettings { get; set; } = null!;

    public virtual DbSet<ConnectDataSet> DataSets { get; set; } = null!;

    public virtual DbSet<ConnectDataSetCalculation> DataSetCalculations { get; set; } = null!;

    public virtual DbSet<ConnectDataTable> DataTables { get; set; } = null!;

    public virtual DbSet<ConnectDataTableDataStructure> DataTableDataStructures { get; set; } = null!;

    public virtual DbSet<Connector> Connectors { get; set; } = null!;

    public virtual DbSet<ConnectorDataStructure> ConnectorDataStructures { get; set; } = null!;

    public virtual DbSet<DataStructure> DataStructures { get; set; } = null!;

    public virtual DbSet<Column> Columns { get; set; } = null!;
    
    public virtual DbSet<Group> Groups { get; set; } = null!;
    
    public virtual DbSet<UserGroup> UserGroups { get; set; } = null!;
    
    public virtual DbSet<GroupRole> GroupRoles { get; set; } = null!;

    public virtual DbSet<Cloudifier> Cloudifiers { get; set; }

    public virtual DbSet<CloudifierCluster> CloudifierClusters { get; set; }
    
    public virtual DbSet<AuthenticationOptions> AuthenticationOptions { get; set; } = null!;

    public virtual DbSet<AuthenticationProvider> AuthenticationProviders { get; set; } = null!;
    
    public virtual DbSet<DataEditorRow> DataEditorRows { get; set; } = null!;
    
    public virtual DbSet<DataEditorColumn> DataEditorColumns { get; set; } = null!;

    public virtual DbSet<DataEditorRowValue> DataEditorRowValues { get; set; } = null!;

    public virtual DbSet<CiscoUCMAgent> CiscoUCMAgents { get; set; } = null!;

    public virtual DbSet<Tenant> Tenants { get; set; } = null!;
    
    public virtual DbSet<UserFCMToken> UserFCMTokens { get; set; }
    
    /// <summary>
    /// Builds a new fallback Tenant with Id and Identifier "main" on each read while no tenant is
    /// set, so untenanted work is stamped and filtered as "main".
    /// </summary>
    public ITenantInfo TenantInfo => _tenant ?? new Tenant { Id = "main", Identifier = "main" };

    /// <summary>
    /// Overwrite: on save, Finbuckle replaces a mismatched tenant id with the current tenant's id
    /// instead of throwing.
    /// </summary>
    public TenantMismatchMode TenantMismatchMode => TenantMismatchMode.Overwrite;

    /// <summary>
    /// Overwrite: on save, an entity with no tenant id gets the current tenant's id.
    /// </summary>
    public TenantNotSetMode TenantNotSetMode => TenantNotSetMode.Overwrite;

    

    public BraroLioDbContext(DbContextOptions<BraroLioDbContext> options,
        IServiceProvider serviceProvider, IMapper mapper, IModulesManager modulesManager)
        : base(options)
    {
        _serviceProvider = serviceProvider;
        // GetService returns null when no Tenant is registered; the "main" fallback in TenantInfo
        // then applies.
        _tenant = _serviceProvider?.GetService<Tenant>();
        _mapper = mapper;
        _modulesManager = modulesManager;
        // Cascades wait for the save, so SoftDeleteItems turns a removed parent into an update
        // before its loaded dependents are marked Deleted.
        ChangeTracker.CascadeDeleteTiming = CascadeTiming.OnSaveChanges;
    }

    /// <summary>
    /// Replaces the tenant after construction; later saves stamp entities through TenantInfo with
    /// this tenant.
    /// </summary>
    public void SetTenant(ITenant tenant)
    {
        _tenant = tenant;
    }
    
    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        // Registrars run before the fixed mappings below, so those mappings can refine entities
        // that modules registered.
        var entityRegistrars = _modulesManager.GetInstances<IEntityRegistrar>();
        foreach (var entityRegistrar in entityRegistrars)
        {
            try
            {
                entityRegistrar.RegisterEntities(builder);
            }
            catch (Exception e)
            {
                // A registrar that throws is only printed to the console; model building carries
                // on without whatever that registrar had not yet configured.
                Console.WriteLine(e.Message);
                Console.WriteLine();
            }
        }
        
        // Only entity types already in the model here are checked (DbSet types, Identity types,
        // registrar types and anything reachable from them). Types first added further down get no
        // filter from this loop.
        foreach (var entityType in builder.Model.GetEntityTypes())
        {
            if (typeof(ISoftDeletable).IsAssignableFrom(entityType.ClrType))
            {
                entityType.AddSoftDeleteQueryFilter();
            }
        }

        // Adds ScimToken with convention-only mapping so it is part of the model even without a
        // DbSet.
        builder.Entity<ScimToken>();
        builder.Entity<Column>().Property(p => p.Id).ValueGeneratedOnAdd();
        builder.Entity<FileNode>(etb =>
        {
            etb.HasKey(x => x.Id);
            // Self-reference with no child collection: each node points to its parent through
            // ParentNodeId.
            etb.HasOne<FileNode>(x => x.ParentNode)
                .WithMany()
                .HasForeignKey(x => x.ParentNodeId);

            etb.ToTable("FileNodes");
        });
        
        // Marks the Identity role, claim and user-role tables as tenant-scoped, so queries on them
        // are filtered by TenantInfo.
        builder.Entity<IdentityRole>().IsMultiTenant();
        builder.Entity<IdentityRoleClaim<string>>().IsMultiTenant();
        builder.Entity<IdentityUserClaim<string>>().IsMultiTenant();
        builder.Entity<IdentityUserRole<string>>().IsMultiTenant();

        // Composite key: a given user can be in a given group only once.
        builder.Entity<UserGroup>().HasKey(
            x => new
            {
                x.UserId, x.GroupId
            }
        );

        // Composite key: a role can be granted to a group only once.
        builder.Entity<GroupRole>().HasKey(x => new
            {
                x.GroupId, x.RoleId
            }
        );

        // Applies Finbuckle's multi-tenant setup to entity types marked with its attribute. Types
        // opted in through IsMultiTenant calls are handled by those calls.
        builder.ConfigureMultiTenant();

        builder.Entity<ApplicationUser>().Property(e => e.Id).ValueGeneratedOnAdd();
        
        builder.Entity<Connector>(etb =>
        {
            etb.Property(p => p.Id).ValueGeneratedOnAdd();

            
            
            // Links a connector to a cluster by ClusterID with no navigation on either side.
            etb.HasOne<CloudifierCluster>()
                .WithMany()
                .HasForeignKey(x => x.ClusterID);
        });

        builder.Entity<ConnectorDataStructure>(etb =>
        {
            etb.Property(p => p.Id).ValueGeneratedOnAdd();

            etb.HasOne(x => x.DataStructure)
                .WithMany()
                .HasForeignKey(x => x.DataStructureId);
        });

        builder.Entity<Column>(etb =>
        {
            // Stores Type as text rather than its numeric value.
            etb.Property(x => x.Type).HasConversion<string>();
            etb.HasOne<DataStructure>()
                .WithMany(x => x.Columns)
                .HasForeignKey(x => x.DataStructureId);

            // Column has three further links of its own, each configured separately with no
            // inverse collection, so none of them is paired with the DataStructure.Columns
            // relationship.
            etb.HasOne(x => x.ChildDataStructure)
                .WithMany()
                .HasForeignKey(x => x.ChildDataStructureId);

            etb.HasOne(x => x.ChildDataStructureSourceColumn)
                .WithMany()
                .HasForeignKey(x => x.ChildDataStructureSourceColumnId);

            etb.HasOne(x => x.ChildDataStructureForeignColumn)
                .WithMany()
                .HasForeignKey(x => x.ChildDataStructureForeignColumnId);
        });
        
        builder.Entity<DataEditorColumn>(etb =>
        {
            etb.HasKey(x => x.Id);

            etb.HasOne(x => x.DataTableDataStructure)
                .WithMany(x => x.DataEditorColumns)
                .HasForeignKey(x => x.DataTableDataStructureId);
        });

        builder.Entity<DataEditorRow>(etb =>
        {
            etb.HasKey(x => x.Id);

            etb.HasOne(x => x.DataTableDataStructure)
                .WithMany(x => x.DataEditorRows)
                .HasForeignKey(x => x.DataTableDataStructureId);
        });

        builder.Entity<DataEditorRowValue>(etb =>
        {
            etb.HasKey(x => x.Id);

            // Row values are reached only through DataEditorRow.DataEditorRowValues; a value has
            // no navigation back to its row.
            etb.HasOne<DataEditorRow>()
                .WithMany(x => x.DataEditorRowValues)
                .HasForeignKey(x => x.DataEditorRowId);

            etb.HasOne(x => x.DataEditorColumn)
                .WithMany()
                .HasForeignKey(x => x.DataEditorColumnId);
        });

        builder.Entity<ConnectDataSetCalculation>(etb =>
        {
            etb.HasKey(x => x.Id);

            etb.HasOne<ConnectDataSet>()
                .WithMany(x => x.Calculations)
                .HasForeignKey(x => x.DataSetId);
        });

        builder.Entity<Cloudifier>(etb =>
        {
            etb.HasKey(x => x.Id);

            etb.HasOne(x => x.Cluster)
                .WithMany(x => x.Cloudifiers)
                .HasForeignKey(x => x.ClusterId);
        });

        builder.Entity<BusinessHours>(etb =>
        {
            etb.HasKey(x => x.Id);

            // Week and Deviations are stored as JSON with camel-case property names through
            // HasJsonConversion.
            etb.Property(x => x.Week).HasJsonConversion(new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            etb.Property(x => x.Deviations).HasJsonConversion(new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            etb.ToTable("BusinessHours");
        });

        builder.Entity<BusinessHoursSettings>(etb =>
        {
            etb.HasKey(x => x.Id);

            // Properties goes through ObjectDictionaryJsonConverter rather than a naming policy.
            etb.Property(x => x.Properties).HasJsonConversion(new JsonSerializerOptions
            {
                Converters = { new ObjectDictionaryJsonConverter() }
            });

            etb.ToTable("BusinessHoursSettings");
        });
        
        builder.Entity<AgentDashboard>(etb =>
        {
            etb.HasKey(x => x.Id);

            etb.IsMultiTenant();

            etb.Property(x => x.Template).HasJsonConversion(new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            // Groups and Users use HasJsonConversion with no options, unlike Template.
            etb.Property(x => x.Groups).HasJsonConversion();
            etb.Property(x => x.Users).HasJsonConversion();

            etb.ToTable("AgentDashboards");
        });

        builder.Entity<CallForwardDestination>(etb =>
        {
            etb.HasKey(e => e.Id);
            
            etb.IsMultiTenant();

            etb.ToTable("CiscoCallForwardDestination");
        });

        builder.Entity<CallForwardPermission>(etb =>
        {
            etb.HasKey(e => e.Id);
            
            etb.IsMultiTenant();
            
            etb.ToTable("CiscoCallForwardPermission");
        });
        
        builder.Entity<PhoneNumberType>(etb =>
        {
            etb.HasKey(x => x.Id);
            
            etb.IsMultiTenant();

            // Maps the same PhoneNumberType–ApplicationUserPhoneNumber link that is configured
            // again from the phone-number side below, where the cascade is set.
            etb.HasMany<ApplicationUserPhoneNumber>()
                .WithOne(x => x.PhoneNumberType)
                .HasForeignKey(x => x.PhoneNumberTypeId);
            
            etb.ToTable("PhoneNumberTypes");
        });
        
        builder.Entity<ApplicationUserPhoneNumber>(etb =>
        {
            etb.HasKey(x => x.Id);
            
            etb.IsMultiTenant();
            
            // Deleting a user or a phone number type cascades to that owner's phone numbers.
            etb.HasOne<ApplicationUser>(x => x.User)
                .WithMany()
                .HasForeignKey(x => x.UserId)
                .OnDelete(DeleteBehavior.Cascade);
            
            etb.HasOne<PhoneNumberType>(x => x.PhoneNumberType)
                .WithMany()
                .HasForeignKey(x => x.PhoneNumberTypeId)
                .OnDelete(DeleteBehavior.Cascade);
            
            etb.ToTable("ApplicationUserPhoneNumbers");
        });
    }

    /// <summary>
    /// Same tenant stamping and soft-delete conversion as SaveChanges, but it never calls
    /// UpdateDataService, whatever was saved.
    /// </summary>
    public int SaveChangesWithoutDataServiceUpdate()
    {
        this.EnforceMultiTenant();

        SoftDeleteItems();

        return base.SaveChanges();
    }

    /// <summary>
    /// Async form of the method above; it takes no cancellation token.
    /// </summary>
    public async Task<int> SaveChangesWithoutDataServiceUpdateAsync()
    {
        this.EnforceMultiTenant();
        
        SoftDeleteItems();

        return await base.SaveChangesAsync();
    }
    
    public override int SaveChanges()
    {
        // Tenant ids are stamped before soft deletion, so rows turned into updates still carry the
        // right tenant.
        this.EnforceMultiTenant();

        SoftDeleteItems();

        // Checked before the save, because hard-deleted entries are detached once it completes. A
        // save that only deletes such rows would be missed if checked afterwards.
        var connectDataSetsChanged = AnyConnectDataSetsChanged();

        var retVal = base.SaveChanges();

        // Reached only when base.SaveChanges returns; if the save throws, the data service is not
        // updated.
        if (connectDataSetsChanged)
            UpdateDataService();

        return retVal;
    }

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        this.EnforceMultiTenant();

        SoftDeleteItems();

        var connectDataSetsChanged = AnyConnectDataSetsChanged();

        var retVal = await base.SaveChangesAsync(cancellationToken);

        if (connectDataSetsChanged)
            UpdateDataService();

        return retVal;
    }

    /// <summary>
    /// Each Deleted entry whose entity is ISoftDeletable becomes Modified with IsDeleted true and
    /// DeleteDate set. Its loaded dependents are then flagged the same way. The timestamp is taken
    /// once, so every row soft-deleted in one save shares the same DeleteDate.
    /// </summary>
    private void SoftDeleteItems()
    {
        var deleteDate = DateTime.UtcNow;

        var deletedEntries = this.ChangeTracker.Entries().Where(entry => entry.Entity is ISoftDeletable && entry.State == EntityState.Deleted);

        foreach (var entry in deletedEntries)
        {
            entry.State = EntityState.Modified;

            // The indexer requires the entity to map both IsDeleted and DeleteDate.
            entry.CurrentValues["IsDeleted"] = true;
            entry.CurrentValues["DeleteDate"] = deleteDate;

            ChangeIsDeletedForAllDependentEntries(entry, true, deleteDate);
        }
    }

    private void ChangeIsDeletedForAllDependentEntries(EntityEntry entry, bool isDeleted, DateTime deleteDate)
    {
        // Keeps only ordinary navigations that point from this entity to its dependents, so the
        // walk goes down to children and never back up to a parent.
        var dependentNavigations = entry.Navigations.Where(n => n.Metadata is Microsoft.EntityFrameworkCore.Metadata.INavigation navigationMetadata && !navigationMetadata.IsOnDependent);

        foreach (var navigation in dependentNavigations)
        {
            if (navigation is CollectionEntry collectionEntry)
            {
                // Only dependents already loaded into the navigation are reached; rows that were
                // never loaded keep IsDeleted unchanged.
                if (collectionEntry.CurrentValue != null)
                {
                    foreach (var dependentEntity in collectionEntry.CurrentValue)
                    {
                        ChangeIsDeleted(Entry(dependentEntity), isDeleted, deleteDate);
                    }
                }
            }
            else
            {
                var dependentEntity = navigation.CurrentValue;

                if (dependentEntity != null)
                    ChangeIsDeleted(Entry(dependentEntity), isDeleted, deleteDate);
            }
        }
    }

    /// <summary>
    /// Sets the flag and date on one dependent, then recurses into that dependent's own dependents.
    /// Writing CurrentValues marks an Unchanged entry as Modified, so the dependent is saved as an
    /// update.
    /// </summary>
    private void ChangeIsDeleted(EntityEntry entry, bool isDeleted, DateTime deleteDate)
    {
        // A dependent without an IsDeleted property is skipped, and so are its own dependents,
        // because the recursion stops here.
        if (!entry.CurrentValues.TryGetValue<bool>("IsDeleted", out _))
            return;

        entry.CurrentValues["IsDeleted"] = isDeleted;
        entry.CurrentValues["DeleteDate"] = deleteDate;

        ChangeIsDeletedForAllDependentEntries(entry, isDeleted, deleteDate);
    }

    /// <summary>
    /// True when the tracker holds any entity of these six types in any state, Unchanged included.
    /// One tracked DataEditorRow is enough to trigger an update.
    /// </summary>
    private bool AnyConnectDataSetsChanged()
    {
        return this.ChangeTracker.Entries().Select(entry => entry.Entity)
            .Where(entity =>
                entity is ConnectDataSet ||
                entity is ConnectDataSetCalculation ||
                entity is ConnectDataTableDataStructure ||
                entity is DataEditorColumn ||
                entity is DataEditorRow ||
                entity is DataEditorRowValue
            ).Any();
    }

    private void UpdateDataService()
    {
        // Resolved at call time; if no IDataService is registered, nothing happens.
        var dataService = _serviceProvider.GetService<IDataService>();
        dataService?.UpdateConnectDataSets();
    }
}
