using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models;
using Finbuckle.MultiTenant.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace BraroLio.Shared.Repositories;

public static class DbContextExtensions
{
    /// <summary>
    /// Queries soft-deletable entities by status. Without a status, or with Active, the model's
    /// query filters apply as usual. Deleted and All bypass the query filters, so the tenant filter
    /// is added again when isMultiTenant is true.
    /// </summary>
    public static IQueryable<T> Set<T>(this DbContext context, EntityStatus? entityStatus, bool isMultiTenant)
        where T : class, ISoftDeletable
    {
        if (entityStatus == null || entityStatus == EntityStatus.Active)
            return context.Set<T>();

        var query = context.Set<T>().IgnoreQueryFilters();

        if (isMultiTenant)
        {
            var tenantId = (context as IMultiTenantDbContext)?.TenantInfo?.Id;
            query = query.Where(x => EF.Property<string>(x, MultiTenantExtensions.TenantIdProperty) == tenantId);
        }

        if (entityStatus == EntityStatus.Deleted)
            query = query.Where(x => x.IsDeleted);

        return query;
    }
}
