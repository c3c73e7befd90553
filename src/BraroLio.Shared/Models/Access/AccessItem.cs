using BraroLio.Shared.Database;

namespace BraroLio.Shared.Models.Access;

/// <summary>
/// Access granted to a user or group on a protected resource.
/// </summary>
public class AccessItem
{
    public AccessLevel AccessLevel { get; set; }
}
