/*
 * Describes a one-date exception to business hours; when active, its closing hours mark a window
 * treated as closed.
 */
namespace BraroLio.Shared.BusinessHoursNS.Models;

public class BusinessHoursDeviation
{
    public string? Id { get; set; }
    public DateTime Date { get; set; }
    public string Name { get; set; }
    public Hours ClosingHours { get; set; }
    public bool UseGeneralSettings { get; set; }
    public bool IsActive { get; set; }
    public bool IsPublicHoliday { get; set; } = false;
    public bool IsGeneral { get; set; } = false;
}
