/*
 * Holds a loaded license (presence, expiry and string feature pairs) and offers text, boolean and
 * integer lookups that return nullable values with a caller-supplied default.
 */
namespace BraroLio.Shared.Licensing;
public interface ILicenseManager
{
    bool HasLicense { get; }
    IDictionary<string, string> Features { get; }
    DateTime Expiration { get; }
    bool LoadLicense(string licenseXml);
    void ResetLicense();
    string GetString(string feature, string defaultValue = null);
    bool? GetBool(string feature, bool? defaultValue = null);
    int? GetInt(string feature, int? defaultValue = null);
}
