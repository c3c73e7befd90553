/*
 * Operators joining filter conditions, written as "&&" for AND and "||" for OR.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BraroLio.Shared.Models;
[JsonConverter(typeof(StringEnumConverter))]
public enum ConjunctiveOperator
{
    [EnumMember(Value = "&&")]
    AND,
    [EnumMember(Value = "||")]
    OR,
    /// <summary>
    /// None and Null take explicit values 5 and 6, leaving 2 to 4 unused.
    /// </summary>
    [EnumMember(Value = "")]
    None = 5,
    [EnumMember(Value = null)]
    Null = 6
}
