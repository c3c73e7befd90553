/*
 * Checks ProtectedResourceManager.FilterByUserAccessLevel on four dashboards of a fresh tenant
 * whose user and group entries grant different levels. Users are built from "type=value" claims
 * plus a "sub" id. Each result is keyed by template name and gives the effective level, or the
 * dashboard is left out when nothing grants at least the minimum.
 */
using BraroLio.Shared.AgentDashboards.Models;
using BraroLio.Shared.Database;
using BraroLio.Shared.Helpers;
using BraroLio.Shared.Models.Access;
using System.Security.Claims;
using Xunit;

namespace BraroLio.Tests.Database;

[Collection("Database")]
public class ProtectedResourceManagerTests
{
    private readonly DatabaseFixture _db;

    public ProtectedResourceManagerTests(DatabaseFixture db)
    {
        _db = db;
    }

    /// <summary>
    /// Maps each key, a user id, group or "all-users", to an AccessItem of the given level.
    /// </summary>
    private static Dictionary<string, AccessItem> Access(params (string Key, AccessLevel Level)[] items) =>
        items.ToDictionary(x => x.Key, x => new AccessItem { AccessLevel = x.Level });

    /// <summary>
    /// Each claim string is split at '=' into type and value, so "group=g1" becomes a group claim
    /// of g1, and a "sub" claim with the id is appended.
    /// </summary>
    private static ClaimsPrincipal User(string id, params string[] claims) => new(new ClaimsIdentity(
        claims.Select(c => new Claim(c.Split('=')[0], c.Split('=')[1])).Append(new Claim("sub", id))));

    /// <summary>Dashboards named after what they grant user u1 (of group g1): own, group, all-users, or nothing.</summary>
    private string SeedDashboards()
    {
        // A fresh tenant per call keeps the four dashboards apart from every other test.
        var tenant = DatabaseFixture.NewTenant();
        using var context = _db.Context(tenant);
        // Users or Groups may be null, for dashboards that grant nothing through that side.
        void Add(string name, Dictionary<string, AccessItem> users, Dictionary<string, AccessItem> groups) =>
            context.Set<AgentDashboard>().Add(new AgentDashboard
            {
                Template = new AgentDashboardTemplate { Name = name, DataSetId = 1, DataTables = new(), Columns = new() },
                Users = users, Groups = groups
            });
        Add("own read, group write", Access(("u1", AccessLevel.Read)), Access(("g1", AccessLevel.Write)));
        Add("own owner", Access(("u1", AccessLevel.Owner)), null);
        Add("all users read", null, Access(("all-users", AccessLevel.Read), ("g2", AccessLevel.Owner)));
        Add("other user and group", Access(("u2", AccessLevel.Owner)), Access(("g2", AccessLevel.Write)));
        context.SaveChanges();
        return tenant;
    }

    private async Task<Dictionary<string, AccessLevel>> Filter(string tenant, ClaimsPrincipal user, AccessLevel minimum = AccessLevel.Read, string ownerPermission = null)
    {
        using var context = _db.Context(tenant);
        var result = await new ProtectedResourceManager().FilterByUserAccessLevel(context.Set<AgentDashboard>(), user, minimum, ownerPermission);
        // The template names are unique, so ToDictionary does not hit duplicate keys.
        return result.ToDictionary(x => x.Resource.Template.Name, x => x.AccessLevel);
    }

    [Fact]
    public async Task Effective_level_is_the_highest_of_own_group_and_all_users_entries()
    {
        var tenant = SeedDashboards();

        // For u1 in g1, own Read with group Write gives Write, own Owner gives Owner, all-users
        // Read gives Read, and the dashboard for u2 and g2 is left out.
        var levels = await Filter(tenant, User("u1", "group=g1"));

        Assert.Equal(new Dictionary<string, AccessLevel>
        {
            ["own read, group write"] = AccessLevel.Write,
            ["own owner"] = AccessLevel.Owner,
            ["all users read"] = AccessLevel.Read
        }, levels);
        // u3 has no entries and no groups, so only the all-users dashboard remains.
        Assert.Equal(new[] { "all users read" }, (await Filter(tenant, User("u3"))).Keys);
        // A caller without a "sub" claim, such as a service token, gets what its groups give.
        var service = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("group", "g1") }));
        Assert.Equal(new[] { "all users read", "own read, group write" }, (await Filter(tenant, service)).Keys.OrderBy(x => x));
    }

    [Fact]
    public async Task Minimum_level_filters_and_the_owner_permission_sees_all_as_owner()
    {
        var tenant = SeedDashboards();

        // A Write minimum drops the dashboard that only grants Read through all-users.
        Assert.Equal(new[] { "own owner", "own read, group write" },
            (await Filter(tenant, User("u1", "group=g1"), AccessLevel.Write)).Keys.OrderBy(x => x));

        // The permission claim matches ownerPermission, so u9 sees all four dashboards as Owner
        // although no entry names u9.
        var owner = await Filter(tenant, User("u9", "permission=dashboards.manage"), AccessLevel.Owner, "dashboards.manage");
        Assert.Equal(4, owner.Count);
        Assert.All(owner.Values, level => Assert.Equal(AccessLevel.Owner, level));
        var service = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("permission", "dashboards.manage") }));
        Assert.Equal(4, (await Filter(tenant, service, AccessLevel.Owner, "dashboards.manage")).Count);
        // In an empty tenant the owner permission finds nothing.
        Assert.Empty(await Filter(DatabaseFixture.NewTenant(), User("u9", "permission=dashboards.manage"), AccessLevel.Read, "dashboards.manage"));
    }
}
