/*
 * Decides whether a moment falls inside business hours. It first looks up a deviation for that
 * calendar date in the given hours, then in the general hours. If that deviation is active and the
 * moment lies in its closing window, the answer is false. Otherwise it finds the weekday entry the
 * same way, and the moment must fit one of that day's work-hour ranges.
 */
using BraroLio.Shared.BusinessHoursNS.Models;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.BusinessHoursNS;

public class BusinessHoursOperations : IBusinessHoursOperations
{
    public bool CheckIfWithinBusinessHours(BusinessHours businessHours, DateTime checkDate, BusinessHours? generalBusinessHours = null)
    {
        if (businessHours == null) return false;

        // A deviation found here hides any general deviation for the same date, even when this one
        // is inactive.
        var specificDeviation = businessHours.Deviations.FirstOrDefault(x => x.Date == checkDate.Date);
        
        if (specificDeviation == null && generalBusinessHours != null)
        {
            specificDeviation = generalBusinessHours.Deviations.FirstOrDefault(x => x.Date == checkDate.Date);   
        } 

        if (specificDeviation != null)
        {
            if (specificDeviation.IsActive)
            {
                if (IsWithinHours(checkDate,specificDeviation.ClosingHours.Start, specificDeviation.ClosingHours.End, specificDeviation.Date))
                {
                    return false;
                }
            }                
        }

        // An inactive deviation, or a moment outside its closing window, falls through to the
        // normal weekly schedule.
        var businessHourDay = businessHours.Week.FirstOrDefault(x => x.DayOfWeek == checkDate.DayOfWeek);
        
        if (businessHourDay == null && generalBusinessHours != null)
        {
            businessHourDay = generalBusinessHours.Week.FirstOrDefault(x => x.DayOfWeek == checkDate.DayOfWeek);
        }

        if (businessHourDay == null || !businessHourDay.IsActive) return false;

        foreach (var businessHour in businessHourDay.WorkHours)
        {
            if (IsWithinHours(checkDate, businessHour.Start, businessHour.End))
            {
                return true;
            }
        }
        return false;
    }

    private bool IsWithinHours(DateTime checkDate, TimeSpan startTime, TimeSpan endTime, DateTime? dayOff = null)
    {
        var start = new DateTime(checkDate.Year, checkDate.Month, checkDate.Day, startTime.Hours,
            startTime.Minutes, 0);
        var end = new DateTime(checkDate.Year, checkDate.Month, checkDate.Day, endTime.Hours,
            endTime.Minutes, 0);

        if (dayOff != null)
        {
            start = new DateTime(dayOff.Value.Year, dayOff.Value.Month, dayOff.Value.Day, startTime.Hours, 
                startTime.Minutes, 0);
            end = new DateTime(dayOff.Value.Year, dayOff.Value.Month, dayOff.Value.Day, endTime.Hours, endTime.Minutes, 0);
        }
        // Both ends are inclusive and the end gains a minute, so a 09:00–17:00 range accepts
        // 17:00:59 but not 17:01:01. Seconds in the TimeSpans are dropped.
        end = end.AddMinutes(1);
        if (checkDate >= start && checkDate <= end)
        {
            return true;
        }
        return false;
    }
}
