/*
 * Filter comparison operators that Newtonsoft writes and reads as their EnumMember strings, such
 * as "!=" or "not in between", rather than numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BraroLio.Shared.Models;
[JsonConverter(typeof(StringEnumConverter))]
public enum ComparisonSign
{
    [EnumMember(Value = "=")]
    Equal,
    [EnumMember(Value = "!=")]
    NotEqual,
    /// <summary>
    /// Only the inclusive &gt;= and &lt;= range signs exist; there is no strict greater-than or
    /// less-than.
    /// </summary>
    [EnumMember(Value = ">=")]
    BiggerThanOrEqual,
    [EnumMember(Value = "<=")]
    LessThanOrEqual,
    [EnumMember(Value = "inc")]
    Includes,
    [EnumMember(Value = "not inc")]
    NotIncludes,
    [EnumMember(Value = "in")]
    In,
    [EnumMember(Value = "not in")]
    NotIn,
    [EnumMember(Value = "in between")]
    InBetween,
    [EnumMember(Value = "not in between")]
    NotInBetween,
    /// <summary>
    /// None maps to an empty string.
    /// </summary>
    [EnumMember(Value = "")]
    None,
    [EnumMember(Value = null)]
    Null,
    [EnumMember(Value = "is empty")]
    IsEmpty,
    [EnumMember(Value = "is not empty")]
    IsNotEmpty,
    [EnumMember(Value = "starts with")]
    StartsWith,
    [EnumMember(Value = "ends with")]
    EndsWith,
    [EnumMember(Value = "contains")]
    Contains,
    [EnumMember(Value = "does not contain")]
    DoesNotContain
}
