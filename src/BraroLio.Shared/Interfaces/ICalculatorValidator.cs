/*
 * Checks calculation strings for validity, either for a connect data set by id or for a data table
 * structure. The structure check also takes a result type and default value, and
 * dataEditorColumnId defaults to -1.
 */
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Interfaces;

public interface ICalculatorValidator
{
    bool ValidateConnectDataSetCalculation(string calculationString, int connectDataSetId);
    bool ValidateCalculation(string calculationString, string defaultValue, DataType resultType, ConnectDataTableDataStructure dataTableDataStructure, int? dataEditorColumnId = -1);
}
