namespace BraroLio.Shared.Features.CallForward.Models;

/// <summary>
/// A destination lines can be forwarded to.
/// </summary>
public class CallForwardDestination
{
    public int Id { get; set; }
}
