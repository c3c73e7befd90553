/*
 * Role of a data table's data structure: base, child or merge.
 */
namespace BraroLio.Shared.Database.Models;

public enum ConnectDataTableDataStructureType
{
    Base,
    Child,
    Merge
}
