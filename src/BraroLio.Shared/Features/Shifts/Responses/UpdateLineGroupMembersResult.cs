namespace BraroLio.Shared.Features.Shifts.Responses;

/// <summary>
/// Result of replacing the members of a line group.
/// </summary>
public class UpdateLineGroupMembersResult
{
}
