// Stand-in for the Finbuckle.MultiTenant packages (not served by this machine's registry): only the
// members that BraroLio.Shared calls, doing the real work of a shared-table multi-tenant model.
using System.Linq.Expressions;
using System.Reflection;
using Finbuckle.MultiTenant.Abstractions;
using Finbuckle.MultiTenant.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Finbuckle.MultiTenant.Abstractions
{
    public interface ITenantInfo
    {
        string Id { get; set; }
        string Identifier { get; set; }
        string Name { get; set; }
    }
}

namespace Finbuckle.MultiTenant
{
    /// <summary>
    /// Marks an entity class whose rows belong to one tenant; ConfigureMultiTenant picks it up.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class MultiTenantAttribute : Attribute
    {
    }
}

namespace Finbuckle.MultiTenant.EntityFrameworkCore
{
    public enum TenantMismatchMode
    {
        Throw,
        Ignore,
        Overwrite
    }

    public enum TenantNotSetMode
    {
        Throw,
        Overwrite
    }

    public interface IMultiTenantDbContext
    {
        ITenantInfo TenantInfo { get; }
        TenantMismatchMode TenantMismatchMode { get; }
        TenantNotSetMode TenantNotSetMode { get; }
    }

    public static class MultiTenantExtensions
    {
        public const string TenantIdProperty = "TenantId";
        private const string MultiTenantAnnotation = "Finbuckle:MultiTenant";

        /// <summary>
        /// Adds the TenantId property and a query filter on the current tenant of the context that
        /// runs the query, AND-combined with any filter already set on the entity.
        /// </summary>
        public static EntityTypeBuilder IsMultiTenant(this EntityTypeBuilder builder)
        {
            var entityType = builder.Metadata;
            if (entityType.FindAnnotation(MultiTenantAnnotation) != null)
                return builder;

            entityType.SetAnnotation(MultiTenantAnnotation, true);
            builder.Property<string>(TenantIdProperty).IsRequired();

            // EF replaces any expression typed as an interface the context implements with the
            // context that runs the query, so the filter reads that context's tenant.
            var entity = Expression.Parameter(entityType.ClrType, "e");
            var currentTenantId = Expression.Property(
                Expression.Property(Expression.Constant(null, typeof(IMultiTenantDbContext)), nameof(IMultiTenantDbContext.TenantInfo)),
                typeof(ITenantInfo).GetProperty(nameof(ITenantInfo.Id)));
            var rowTenantId = Expression.Call(typeof(EF), nameof(EF.Property), new[] { typeof(string) }, entity, Expression.Constant(TenantIdProperty));
            Expression body = Expression.Equal(rowTenantId, currentTenantId);

            var existing = entityType.GetQueryFilter();
            if (existing != null)
            {
                var existingBody = new ParameterReplacer(existing.Parameters[0], entity).Visit(existing.Body);
                body = Expression.AndAlso(existingBody, body);
            }

            entityType.SetQueryFilter(Expression.Lambda(body, entity));
            return builder;
        }

        public static EntityTypeBuilder<T> IsMultiTenant<T>(this EntityTypeBuilder<T> builder) where T : class
        {
            ((EntityTypeBuilder)builder).IsMultiTenant();
            return builder;
        }

        /// <summary>
        /// Calls IsMultiTenant for every entity type whose class carries [MultiTenant].
        /// </summary>
        public static ModelBuilder ConfigureMultiTenant(this ModelBuilder modelBuilder)
        {
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
            {
                if (entityType.ClrType.GetCustomAttribute<MultiTenantAttribute>() != null)
                    modelBuilder.Entity(entityType.ClrType).IsMultiTenant();
            }

            return modelBuilder;
        }

        /// <summary>
        /// Stamps and checks the tenant of added, changed and deleted entries of multi-tenant
        /// entities, as the context's two modes say.
        /// </summary>
        public static void EnforceMultiTenant<TContext>(this TContext context) where TContext : DbContext, IMultiTenantDbContext
        {
            var tenantId = context.TenantInfo?.Id
                           ?? throw new InvalidOperationException("No tenant is set for this context.");

            var entries = context.ChangeTracker.Entries()
                .Where(e => e.Metadata.FindAnnotation(MultiTenantAnnotation) != null
                            && e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
                .ToList();

            foreach (var entry in entries)
            {
                var property = entry.Property(TenantIdProperty);
                var current = property.CurrentValue as string;

                if (current == null)
                {
                    if (context.TenantNotSetMode == TenantNotSetMode.Throw)
                        throw new InvalidOperationException($"{entry.Metadata.DisplayName()} has no tenant set.");
                    property.CurrentValue = tenantId;
                }
                else if (current != tenantId)
                {
                    if (context.TenantMismatchMode == TenantMismatchMode.Throw)
                        throw new InvalidOperationException($"{entry.Metadata.DisplayName()} belongs to tenant {current}, not {tenantId}.");
                    if (context.TenantMismatchMode == TenantMismatchMode.Overwrite)
                        property.CurrentValue = tenantId;
                }
            }
        }

        private class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly ParameterExpression _to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                _from = from;
                _to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node) => node == _from ? _to : node;
        }
    }
}
