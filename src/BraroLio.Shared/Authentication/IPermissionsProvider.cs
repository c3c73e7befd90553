/*
 * Contract for a source that supplies permission names as a string array.
 */
namespace BraroLio.Shared.Authentication;

public interface IPermissionsProvider
{
    string[] GetPermissions();
}
