/*
 * Reports whether a configuration update succeeded, with an optional error message; the
 * parameterless constructor leaves it unsuccessful.
 */
namespace BraroLio.Shared.Cloudifiers;

public class ConfigUpdateResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    public ConfigUpdateResult()
    {
    }

    public ConfigUpdateResult(bool success, string? errorMessage)
    {
        Success = success;
        ErrorMessage = errorMessage;
    }
}
