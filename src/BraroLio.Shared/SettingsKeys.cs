/*
 * Setting key names; currently holds the key for the default role.
 */
namespace BraroLio.Shared;

public static class SettingsKeys
{
    public const string DEFAULT_ROLE = "default_role";
}
