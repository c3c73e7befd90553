/*
 * Aggregation interval kinds: calendar units, hour or minute counts, a total, or none.
 */
namespace BraroLio.Shared.DataManipulation.Aggregation.Aggregates
{
    public enum AggregateIntervalType
    {
        None,
        PerYear,
        PerMonth,
        PerDay,
        PerAmountOfHours,
        PerAmountOfMinutes,
        Total
    }
}
