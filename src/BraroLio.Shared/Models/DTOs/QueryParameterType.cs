/*
 * Query parameter kinds serialized as camelCase strings, for example NotEquals written as
 * "notEquals".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BraroLio.Shared.Models.DTOs;
[JsonConverter(typeof(StringEnumConverter))]
public enum QueryParameterType
{
    [EnumMember(Value = "equals")]
    Equals,
    [EnumMember(Value = "inBetween")]
    InBetween,
    [EnumMember(Value = "contains")]
    Contains,
    [EnumMember(Value = "notEquals")]
    NotEquals,
    /// <summary>
    /// Unlike ComparisonSign, the ordering checks here are strict greaterThan and lessThan.
    /// </summary>
    [EnumMember(Value = "greaterThan")]
    GreaterThan,
    [EnumMember(Value = "lessThan")]
    LessThan,
}
