/*
 * Functions an aggregation can apply, written to and read from JSON as the lowercase EnumMember
 * names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BraroLio.Shared.Database.Aggregation;

[JsonConverter(typeof(StringEnumConverter))]
public enum AggregationFunction
{
    /// <summary>
    /// None is 0, so an unassigned field of this type defaults to None.
    /// </summary>
    [EnumMember(Value = "none")]
    None = 0,

    [EnumMember(Value = "sum")]
    Sum = 1,

    [EnumMember(Value = "average")]
    Average = 2,

    [EnumMember(Value = "min")]
    Min = 3,

    [EnumMember(Value = "max")]
    Max = 4,

    [EnumMember(Value = "value")]
    Value = 5,
}
