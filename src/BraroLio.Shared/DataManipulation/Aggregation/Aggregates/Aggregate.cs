using System.Collections.Generic;
using BraroLio.Shared.DataManipulation.Sections;

namespace BraroLio.Shared.DataManipulation.Aggregation.Aggregates
{
    /// <summary>
    /// The aggregated rows of one interval or section.
    /// </summary>
    public class Aggregate
    {
        public List<Dictionary<string, TypedDataColumn>> Data { get; set; } = [];
    }
}
