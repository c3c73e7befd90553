using BraroLio.Shared.Database;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Models;

/// <summary>
/// A protected resource paired with the caller's effective access level.
/// </summary>
public class ProtectedResourceWithAccessLevel<T> where T : ProtectedResource
{
    public T Resource { get; set; }
    public AccessLevel AccessLevel { get; set; }

    public ProtectedResourceWithAccessLevel(T resource, AccessLevel accessLevel)
    {
        Resource = resource;
        AccessLevel = accessLevel;
    }
}
