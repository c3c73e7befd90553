/*
 * Narrows a query of protected resources to those the user can reach and attaches the user's
 * access level to each. A user with the given owner permission claim loads every row at Owner
 * level. Otherwise the database keeps rows whose Users JSON has the user's id, or whose Groups
 * JSON has any of the user's groups or "all-users", and the level is then worked out in memory.
 * Results below the minimum level are dropped.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using BraroLio.Shared.Database;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace BraroLio.Shared.Helpers
{
    public class ProtectedResourceManager : IProtectedResourceManager
    {
        public async Task<IEnumerable<ProtectedResourceWithAccessLevel<T>>> FilterByUserAccessLevel<T>(
            IQueryable<T> query, ClaimsPrincipal user,
            AccessLevel minimumAccessLevel = AccessLevel.Read,
            string? ownerPermission = null
        )
            where T : ProtectedResource
        {
            var isOwner = false;
            
            // Claim values cannot be null, so a null ownerPermission never grants owner access.
            if (user.Claims.Any(x => x.Type == "permission" && x.Value == ownerPermission))
            {
                isOwner = true;
            }
            // Without a "sub" claim, e.g. for a service token, the user id is null and only the
            // caller's owner permission or groups give access.
            var userId = user.Claims.FirstOrDefault(x => x.Type == "sub")?.Value;
            var groups = user.Claims.Where(x => x.Type == "group").Select(x => x.Value).ToArray();
            T[] filteredList;

            if (isOwner)
            {
                filteredList = await query.ToArrayAsync();
            }
            else
            {
                // The JSON functions test the columns for the given keys in the database; && binds
                // tighter than ||, so each null check guards only its own test.
                filteredList = await query.Where(x => x.Users != null && EF.Functions.JsonExists(x.Users, userId) ||
                                                      x.Groups != null &&
                                                      EF.Functions.JsonExistAny(x.Groups, groups) ||
                                                      x.Groups != null && EF.Functions.JsonExists(x.Groups, "all-users")
                ).ToArrayAsync();
            }


            var filteredAndAccessLevelList = new List<ProtectedResourceWithAccessLevel<T>>();

            if (filteredList.Any())
            {
                foreach (var resource in filteredList)
                {
                    AccessLevel? accessLevel = null;

                    if (isOwner)
                    {
                        accessLevel = AccessLevel.Owner;
                    }
                    else
                    {
                        // The user's direct entry, if present and not null, gives the starting
                        // level.
                        if (resource.Users != null && userId != null && resource.Users.ContainsKey(userId))
                        {
                            var userAccess = resource.Users[userId];
                            if (userAccess != null)
                            {
                                accessLevel = userAccess.AccessLevel;
                            }
                        }
                    
                        if (resource.Groups != null)
                        {
                            // Each matching group entry, including "all-users", can only raise the
                            // level, so the highest wins: a direct Read entry plus a group entry
                            // ranked above Read yields the group's level.
                            foreach (var item in resource.Groups.Where(x => groups.Contains(x.Key) || x.Key == "all-users"))
                            {
                                if (!accessLevel.HasValue ||
                                    item.Value.AccessLevel > accessLevel)
                                {
                                    accessLevel = item.Value.AccessLevel;
                                }
                            }
                        }
                    }
                    
                    // A row kept by the database can still end with no level, for example when the
                    // user's entry holds null and no group matches, and it is skipped.
                    if (accessLevel.HasValue)
                    {
                        filteredAndAccessLevelList.Add(new ProtectedResourceWithAccessLevel<T>(
                            resource,
                            accessLevel.Value
                        ));
                    }
                }

                // The minimum level is applied in memory after the levels are known; the result is
                // a lazy Where over the list.
                return filteredAndAccessLevelList.Where(x => x.AccessLevel >= minimumAccessLevel);
            }

            // Reached only when the database returned no rows, so the list is empty.
            return filteredAndAccessLevelList;
        }
    }
}
