/*
 * Outcome of forwarding a line: success or failure.
 */
namespace BraroLio.Shared.Features.CallForward.Responses;

public enum ForwardLineResultCode
{
    Success,
    Failure
}
