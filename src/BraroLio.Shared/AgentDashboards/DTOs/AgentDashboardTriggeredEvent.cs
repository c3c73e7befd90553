/*
 * Carries the column, event and row ids of a fired dashboard event, plus its actions.
 */
using BraroLio.Shared.AgentDashboards.Models;

namespace BraroLio.Shared.AgentDashboards.DTOs;

public class AgentDashboardTriggeredEvent
{
    public string ColumnId { get; set; }
    public string EventId { get; set; }
    public string RowId { get; set; }
    public List<AgentDashboardEventAction> Actions { get; set; }
}
