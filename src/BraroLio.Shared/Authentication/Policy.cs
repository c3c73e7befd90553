/*
 * Pairs a policy name and optional scope with permission strings.
 */
namespace BraroLio.Shared.Authentication;

public class Policy
{
    public string Name { get; set; } = null!;
    public string? Scope { get; set; }
    public string[] Permissions { get; set; } = null!;
}
