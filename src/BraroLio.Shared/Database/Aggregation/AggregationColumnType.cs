/*
 * Aggregation column kinds, serialized by Newtonsoft.Json as their camel-case EnumMember strings
 * rather than numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BraroLio.Shared.Database.Aggregation;

[JsonConverter(typeof(StringEnumConverter))]
public enum AggregationColumnType
{
    /// <summary>
    /// Numbers are explicit and not contiguous (no 3), so adding or reordering members keeps the
    /// existing values.
    /// </summary>
    [EnumMember(Value = "countRows")]
    CountRows = 0,

    [EnumMember(Value = "function")]
    Function = 1,

    [EnumMember(Value = "difference")]
    Difference = 2,

    [EnumMember(Value = "filterColumn")]
    FilterColumn = 4,

    /// <summary>
    /// Interval and TimeStamp sit in the 100 range and Script at 200, apart from the 0–4 group.
    /// </summary>
    [EnumMember(Value = "interval")]
    Interval = 100,

    [EnumMember(Value = "timestamp")]
    TimeStamp = 101,

    [EnumMember(Value = "script")]
    Script = 200,
}
