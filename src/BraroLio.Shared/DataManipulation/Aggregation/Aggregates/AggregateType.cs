/*
 * Aggregate operations: sum, average, minimum, maximum and count.
 */
namespace BraroLio.Shared.DataManipulation.Aggregation.Aggregates
{
    public enum AggregateType
    {
        Sum,
        Average,
        Min,
        Max,
        Count
    }
}
