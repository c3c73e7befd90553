/*
 * Column contract: id, read-only key, name, data type, and flags for name key and list values.
 */
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Interfaces;

public interface IColumn
{
    int Id { get; set; }
    string Key { get; }
    string Name { get; set; }
    bool NameKey { get; set; }
    bool IsList { get; set; }
    DataType Type { get; set; }
}
