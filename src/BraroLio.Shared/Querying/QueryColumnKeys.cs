namespace BraroLio.Shared.Querying;

/// <summary>
/// Centralized column-name key conventions used across the query editor, matcher,
/// and catalog. Column keys originate from AdditionalInfo scripts in connectors
/// (e.g. SnipeIt) and are stored verbatim in <see cref="DatasetColumn.ColumnName"/>.
/// </summary>
public static class QueryColumnKeys
{
    /// <summary>Column key used by connectors that expose tracked usage time.</summary>
    public const string Time = "{time}";

    /// <summary>Column key used by SnipeIt assets with a scheduled business-hours value.</summary>
    public const string BusinessHours = "{business_hours}";
}
