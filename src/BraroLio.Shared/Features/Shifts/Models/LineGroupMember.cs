namespace BraroLio.Shared.Features.Shifts.Models;

/// <summary>
/// A member of a line group.
/// </summary>
public class LineGroupMember
{
}
