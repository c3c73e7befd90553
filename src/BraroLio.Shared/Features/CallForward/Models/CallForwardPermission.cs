namespace BraroLio.Shared.Features.CallForward.Models;

/// <summary>
/// A permission to forward calls.
/// </summary>
public class CallForwardPermission
{
    public int Id { get; set; }
}
