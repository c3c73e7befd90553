/*
 * Action executed against an ASP.NET Core endpoint route builder.
 */
using Microsoft.AspNetCore.Routing;

namespace BraroLio.Shared.Interfaces;

public interface IEndpointsAction
{
    void Execute(IEndpointRouteBuilder endpointRouteBuilder);
}
