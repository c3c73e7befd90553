namespace BraroLio.Shared.DataManipulation.Aggregation.Aggregates
{
    /// <summary>
    /// The interval to aggregate rows by.
    /// </summary>
    public class AggregateInterval
    {
        public AggregateIntervalType Type { get; set; }

        /// <summary>
        /// Number of hours or minutes per interval, only used by the PerAmountOf types.
        /// </summary>
        public int Amount { get; set; }
    }
}
