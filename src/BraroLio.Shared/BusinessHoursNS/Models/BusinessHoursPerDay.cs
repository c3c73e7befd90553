/*
 * Lists one weekday's work-hour ranges and whether that day is active.
 */
namespace BraroLio.Shared.BusinessHoursNS.Models;

public class BusinessHoursPerDay
{
    public DayOfWeek DayOfWeek { get; set; }
    public List<Hours> WorkHours { get; set; }
    public bool IsActive { get; set; }
}
