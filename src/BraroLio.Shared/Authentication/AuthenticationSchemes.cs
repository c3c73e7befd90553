/*
 * Default authentication scheme name, set to OpenIddict's ASP.NET Core validation scheme.
 */
namespace BraroLio.Shared.Authentication
{
    public static class AuthenticationSchemes
    {
        public const string DefaultScheme = "OpenIddict.Validation.AspNetCore";
    }
}
