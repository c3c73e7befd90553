/*
 * Short claim type names used for group, role and permission claims.
 */
namespace BraroLio.Shared.Authentication
{
    public static class CustomClaimTypes
    {
        public const string Group= "group";
        public const string Role = "role";
        public const string Permission = "permission";
    }
}
