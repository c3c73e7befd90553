/*
 * Kinds of action a dashboard event triggers; colour changes use the 100s, notifications 200.
 */
namespace BraroLio.Shared.AgentDashboards.Models;

public enum AgentDashboardEventActionType
{
    SetBackgroundColor = 100,
    SetTextColor = 101,
    SendNotification= 200
}
