/*
 * Contract to list authorization policies and to add further policies to that list.
 */
using System.Collections.Generic;

namespace BraroLio.Shared.Authentication;

public interface IPoliciesProvider
{
    IEnumerable<Policy> GetPolicies();
    void ExtendPolicies(IEnumerable<Policy> policies);
}
