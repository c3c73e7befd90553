/*
 * A time-of-day range; the business-hours check reads only its hours and minutes.
 */
namespace BraroLio.Shared.BusinessHoursNS.Models;

public class Hours
{
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
}
