namespace BraroLio.Shared.Features.Shifts.Responses;

/// <summary>
/// Result of reading the members of a line group.
/// </summary>
public class GetLineGroupMembersResult
{
}
