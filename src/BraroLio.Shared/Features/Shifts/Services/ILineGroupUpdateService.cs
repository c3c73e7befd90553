/*
 * Contract to read and update the members of a line group identified by its name. Each call
 * returns its own result object asynchronously.
 */
using BraroLio.Shared.Features.Shifts.Models;
using BraroLio.Shared.Features.Shifts.Responses;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BraroLio.Shared.Features.Shifts.Services;

public interface ILineGroupUpdateService
{
    Task<GetLineGroupMembersResult> GetLineGroupMembersAsync(string lineGroupName);
    Task<UpdateLineGroupMembersResult> UpdateLineGroupMembersAsync(string lineGroupName, IEnumerable<LineGroupMember> members);
}
