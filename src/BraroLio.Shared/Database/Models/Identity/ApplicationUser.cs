using Finbuckle.MultiTenant;
using Microsoft.AspNetCore.Identity;

namespace BraroLio.Shared.Database.Models.Identity;

/// <summary>
/// A user of the application
/// </summary>
[MultiTenant]
public class ApplicationUser : IdentityUser
{
}
