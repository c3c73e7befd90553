/*
 * Filters a query of protected resources by the user's access level, pairing each kept resource
 * with its level. The minimum access level defaults to Read, and an optional owner permission can
 * be given.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Linq;
using BraroLio.Shared.Models;
using System.Threading.Tasks;
using BraroLio.Shared.Database;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Interfaces;

public interface IProtectedResourceManager
{
    Task<IEnumerable<ProtectedResourceWithAccessLevel<T>>> FilterByUserAccessLevel<T>(
        IQueryable<T> query, ClaimsPrincipal user,
        AccessLevel minimumAccessLevel = AccessLevel.Read,
        string ownerPermission = null)
        where T : ProtectedResource;
}
