/*
 * Evaluates calculation strings either against a whole data set or against one row of a data
 * table. The row is chosen by rowIndex, which defaults to the first row (0). It also parses an
 * expression into a string for a row, and applies a named function over one column to produce a
 * decimal.
 */
using System.Data;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Shared.Interfaces;

public interface ICalculator
{
    object CalculateConnectDataSetCalculation(string calculationString, DataSet dataSet);
    object CalculateDataTableCalculation(string calculationString, string defaultValue, ConnectDataTableDataStructure dataTableDataStructure, DataTable dataTable, DataType returnType, int rowIndex = 0);
    string ParseDataTableCalculationString(string calculationString, ConnectDataTableDataStructure dataTableDataStructure, DataTable data, DataType returnType, int rowIndex = 0);
    decimal CalculateFunction(string function, DataTable table, string columnName);
}
