/*
 * Checks BusinessHoursOperations.CheckIfWithinBusinessHours against small schedules built here:
 * Hours makes a weekly schedule with one day, Closed makes a closing deviation for a date, and
 * some cases add a second, general schedule. Every case asks about the same Monday, at a time
 * given in hours after midnight.
 */
using BraroLio.Shared.BusinessHoursNS;
using BraroLio.Shared.BusinessHoursNS.Models;
using BraroLio.Shared.Database.Models;
using Xunit;

namespace BraroLio.Tests.Shared;

public class BusinessHoursOperationsTests
{
    // 2024-03-04 is a Monday.
    private static readonly DateTime Monday = new(2024, 3, 4);

    /// <summary>
    /// Each range is given in whole hours and turned into TimeSpans; Deviations starts empty so a
    /// case can add to it.
    /// </summary>
    private static BusinessHours Hours(DayOfWeek day, bool active, params (int From, int To)[] ranges) => new()
    {
        Deviations = [],
        Week = [new BusinessHoursPerDay { DayOfWeek = day, IsActive = active, WorkHours = ranges.Select(x => new Hours { Start = TimeSpan.FromHours(x.From), End = TimeSpan.FromHours(x.To) }).ToList() }]
    };

    /// <summary>
    /// The deviation is active and closes the given hours on that date only.
    /// </summary>
    private static BusinessHoursDeviation Closed(DateTime date, int from, int to) =>
        new() { Date = date, IsActive = true, ClosingHours = new Hours { Start = TimeSpan.FromHours(from), End = TimeSpan.FromHours(to) } };

    [Fact]
    public void CheckIfWithinBusinessHours_UsesTheWeeklyHoursOfTheDay()
    {
        var operations = new BusinessHoursOperations();
        var hours = Hours(DayOfWeek.Monday, true, (8, 12), (13, 17));

        // 14:00 falls in the second range, 12:30 in the gap between the two.
        Assert.True(operations.CheckIfWithinBusinessHours(hours, Monday.AddHours(14)));
        Assert.False(operations.CheckIfWithinBusinessHours(hours, Monday.AddHours(12.5)));
    }

    [Theory]
    [InlineData("deviation closes its window", 10, false)]
    [InlineData("deviation outside its window", 15, true)]
    [InlineData("general deviation", 10, false)]
    [InlineData("general day", 10, true)]
    [InlineData("inactive day", 10, false)]
    public void CheckIfWithinBusinessHours_AppliesDeviationsAndGeneralHours(string situation, int hour, bool expected)
    {
        var hours = Hours(DayOfWeek.Monday, true, (8, 17));
        BusinessHours general = null;
        switch (situation)
        {
            // A 9 to 12 closing inside the 8 to 17 day makes 10:00 closed and leaves 15:00 open.
            case "deviation closes its window":
            case "deviation outside its window":
                hours.Deviations.Add(Closed(Monday, 9, 12));
                break;
            // The own hours would allow 10:00, but the general schedule closes the whole Monday
            // from 0 to 23 and the check expects false.
            case "general deviation":
                general = Hours(DayOfWeek.Monday, true, (8, 17));
                general.Deviations.Add(Closed(Monday, 0, 23));
                break;
            // The own hours have no Monday entry, and the general schedule's Monday 8 to 17 makes
            // 10:00 open.
            case "general day":
                hours = Hours(DayOfWeek.Tuesday, true, (8, 17));
                general = Hours(DayOfWeek.Monday, true, (8, 17));
                break;
            // The day's range covers 10:00, but the day is not active, so the check expects false.
            case "inactive day":
                hours = Hours(DayOfWeek.Monday, false, (8, 17));
                break;
        }

        Assert.Equal(expected, new BusinessHoursOperations().CheckIfWithinBusinessHours(hours, Monday.AddHours(hour), general));
    }
}
