/*
 * Checks whether a column is used by data table structures or data set calculations.
 */
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Interfaces;

public interface IColumnHelper
{
    bool ColumnIsUsedByDataTableDataStructure(Column column);
    bool ColumnIsUsedByConnectDataSetCalculation(Column column);
}
