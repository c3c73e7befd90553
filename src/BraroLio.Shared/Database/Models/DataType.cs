/*
 * Value types for data; Number to DateTime are 0–4, then 6–8 explicitly.
 */
namespace BraroLio.Shared.Database.Models;

public enum DataType
{
    Number,
    Text,
    Boolean,
    Time,
    DateTime,
    DataStructure = 6,
    File = 7,
    Json = 8
}
