/*
 * Gives an EF Core entity type a query filter that hides rows whose IsDeleted is true, and adds an
 * index on that column. The filter lambda comes from a private generic method that is invoked
 * through reflection with the entity's CLR type.
 */
using System.Linq.Expressions;
using System.Reflection;
using BraroLio.Shared.Interfaces;
using Microsoft.EntityFrameworkCore.Metadata;

namespace BraroLio.Shared.Extensions;

public static class SoftDeleteQueryExtension
{
    public static void AddSoftDeleteQueryFilter(
        this IMutableEntityType entityData)
    {
        // MakeGenericMethod checks the class and ISoftDeletable constraints, so an entity type
        // that lacks them throws here before any filter is set.
        var methodToCall = typeof(SoftDeleteQueryExtension)
            .GetMethod(nameof(GetSoftDeleteFilter), BindingFlags.NonPublic | BindingFlags.Static)
            .MakeGenericMethod(entityData.ClrType);

        var filter = methodToCall.Invoke(null, new object[] { });
        entityData.SetQueryFilter((LambdaExpression)filter);
        
        var isDeletedProperty = entityData.FindProperty("IsDeleted");
        if(isDeletedProperty == null)
        {
            throw new NullReferenceException("IsDeleted property is null");
        }
        
        entityData.AddIndex(isDeletedProperty);
    }

    private static LambdaExpression GetSoftDeleteFilter<TEntity>()
        where TEntity : class, ISoftDeletable
    {
        Expression<Func<TEntity, bool>> filter = x => !x.IsDeleted;
        return filter;
    }
}
