namespace BraroLio.Shared.Models;

/// <summary>
/// One condition of a filter, joined to the previous row by its ConjunctiveOperator.
/// </summary>
public class FilterRow
{
    /// <summary>
    /// Key of the column to compare.
    /// </summary>
    public string FilterColumn { get; set; }
    public ComparisonSign ComparisonSign { get; set; }
    public List<string> ComparisonValues { get; set; }
    public ConjunctiveOperator ConjunctiveOperator { get; set; }
}
