/*
 * Evaluates arithmetic calculation strings with System.Data expression evaluation, after first
 * rewriting them into plain literals. Aggregate calls such as SUM({a.b}) are reduced to a number
 * in one of two ways: over every row of a base table in a DataSet, or over a child table held in a
 * row cell. Brace references {a.b} are replaced with the value from one row.
 * CalculateDataTableCalculation runs ParseDataTableCalculationString, which handles child
 * aggregates before single references, then computes the result and falls back to a default value
 * on failure. CalculateFunction and ConvertValue supply the aggregate values for both parsing
 * paths.
 */
using BraroLio.Shared.Calculations.Exceptions;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BraroLio.Shared;

public class Calculator : ICalculator
{
    private readonly ILogger<Calculator> _logger;
    private readonly IConnectDataTableDataStructureHelper _dataTableDataStructureHelper;
    /// <summary>
    /// Only columns of these types may be referenced with a col_ prefix in a row calculation; a
    /// column of any other type is reported as missing.
    /// </summary>
    private readonly DataType[] ALLOWED_TYPES = new DataType[2] { DataType.Number, DataType.Time };

    public Calculator(ILogger<Calculator> logger, IConnectDataTableDataStructureHelper dataTableDataStructureHelper)
    {
        _logger = logger;
        _dataTableDataStructureHelper = dataTableDataStructureHelper;
    }

    public object CalculateConnectDataSetCalculation(string calculationString, DataSet dataSet)
    {
        // An empty table serves only as the evaluator for the rewritten expression.
        var calculator = new DataTable
        {
            Locale = CultureInfo.InvariantCulture
        };

        var parsedCalculationString = ParseConnectDataSetCalculationString(calculationString, dataSet);

        return calculator.Compute(parsedCalculationString, string.Empty);
    }

    private string ParseConnectDataSetCalculationString(string calculationString, DataSet data)
    {
        var parsedCalculationString = calculationString;
        // Group 1 is the function name and group 2 the text between the braces, so
        // 'SUM({base_7.col_3})' yields 'SUM' and 'base_7.col_3'.
        var extractAggregateRegex = new Regex(@"\b(\w+)\s*\(\s?\{\s?(.*?)\s?\}\s?\)");

        foreach (Match match in extractAggregateRegex.Matches(calculationString))
        {
            var columnId = match.Groups[2].Value;
            // The id is the text after the first underscore of the part before the first dot, so
            // 'base_7.col_3' gives 7; a part without an underscore, or with a non-integer id,
            // makes this line throw.
            var dataTableId = int.Parse(columnId.Split('.')[0].Split('_')[1]);

            var dataTableDataStructureId = _dataTableDataStructureHelper.GetBaseDataStructureId(dataTableId); // get id
            // When the helper returns null, the aggregate text is left unchanged in the string and
            // Compute sees it as written.
            if (dataTableDataStructureId != null)
            {
                // The table name comes from the looked-up structure id, which can differ from the
                // id written in the string.
                var baseTableName = $"base_{dataTableDataStructureId}";

                if (!data.Tables.Contains(baseTableName))
                    throw new KeyNotFoundException($"No table found for data table ID '{baseTableName}'");

                if (!data.Tables[baseTableName].Columns.Contains(columnId))
                    throw new KeyNotFoundException($"No column found for column ID '{columnId}'");

                var result = CalculateFunction(match.Groups[1].Value.ToUpperInvariant(), data.Tables[baseTableName], columnId);

                // Replace swaps every identical occurrence at once, so a repeated aggregate is
                // computed for its first match and later matches find nothing left to replace; the
                // invariant number format keeps a decimal point in the literal.
                parsedCalculationString = parsedCalculationString.Replace(match.Value, result.ToString(CultureInfo.InvariantCulture.NumberFormat));
            }

        }

        return parsedCalculationString;
    }

    /// <summary>
    /// Returns a double, or a TimeSpan for time calculations, computed over the row at rowIndex of
    /// dataTable; on failure it returns defaultValue converted to the return type instead of
    /// throwing, unless that conversion itself fails.
    /// </summary>
    public object CalculateDataTableCalculation(string calculationString, string defaultValue, ConnectDataTableDataStructure dataTableDataStructure, DataTable dataTable, DataType returnType, int rowIndex = 0)
    {
        try
        {
            var parsedCalculationString = ParseDataTableCalculationString(calculationString, dataTableDataStructure, dataTable, returnType, rowIndex);

            var result = Convert.ToDouble(dataTable.Compute(parsedCalculationString, string.Empty));

            // NaN, infinities and subnormal values fail here; zero is allowed explicitly because
            // double.IsNormal reports false for it.
            if (!double.IsNormal(result) && result != 0)
                throw new InvalidDoubleException();

            // Time results are seconds rounded to whole seconds, e.g. 90.4 becomes 00:01:30;
            // Math.Round rounds halves to even, so 90.5 also gives 90 seconds.
            return returnType switch
            {
                DataType.Number => result,
                DataType.Time => TimeSpan.FromSeconds(Math.Round(result)),
                _ => result,
            };
        }
        catch (CalculationDbNullException) { }
        catch (InvalidDoubleException) { }
        catch (DivideByZeroException) { }
        catch (Exception err)
        {
            // Null cells, invalid doubles and division by zero reach the default silently; every
            // other error, such as a malformed reference thrown by the parser, is logged here
            // before the default is returned.
            _logger.LogError(err, "The following error occured while trying to compute the following calculationString in the calculator: {CalculationString}", calculationString);
        }

        return returnType switch
        {
            DataType.Number => Convert.ToDouble(defaultValue),
            DataType.Time => TimeSpan.Parse(defaultValue),
            _ => throw new NotImplementedException("Only number or time is allowed in a calculation"),
        };
    }

    /// <summary>
    /// Replaces all references to datafields and child aggregates in the calculation string with their values.
    /// </summary>
    /// <param name="calculationString">The calculation as a string which contains references to datafields</param>
    /// <param name="data">A data table containing the row data</param>
    /// <param name="returnType">The expected return type as a DataType enum</param>
    /// <returns>The calculation string with all references replaced by their values</returns>
    public string ParseDataTableCalculationString(string calculationString, ConnectDataTableDataStructure dataTableDataStructure, DataTable data, DataType returnType, int rowIndex = 0)
    {
        var parsedCalculationString = calculationString;

        // First, calculate all (recursive) childs in the calculationString
        parsedCalculationString = ParseChildCalculations(parsedCalculationString, data, rowIndex);

        // After child parsing only single references remain in braces, each captured with its
        // braces so it can be replaced verbatim.
        var regex = new Regex("{(.*?)}");
        var matches = regex.Matches(parsedCalculationString);
        var targetColumns = dataTableDataStructure.GetColumns().ToList();

        foreach (Match match in matches)
        {
            var columnReference = match.Value.Substring(1, match.Length - 2);
            var referenceParts = columnReference.Split('.');
            // References without a col_ prefix keep this default and are read as numbers.
            var dataType = DataType.Number;

            if (referenceParts.IsNullOrEmpty())
                throw new ArgumentException("Base identifier string does not exist");

            // A reference must be exactly 'part.prefix_id', e.g. '{t_1.col_5}' gives prefix 'col'
            // and column id 5.
            if (referenceParts.Length != 2)
                throw new ArgumentException("Base identifier string is invalid");

            var idSplit = referenceParts[1].Split('_');

            if (idSplit.Length != 2)
                throw new ArgumentException("Column ID string is invalid");

            if (!int.TryParse(idSplit[1], out var columnId))
                throw new ArgumentException($"Column ID '{idSplit[1]}' is not a valid integer");

            // Only col_ references are checked against the structure's columns, and that column's
            // type decides whether the value is read as a number or a time.
            if (idSplit[0] == "col")
            {
                var column = targetColumns.FirstOrDefault(x => x.Id == columnId);

                if (column == null || !ALLOWED_TYPES.Contains(column.Type))
                    throw new KeyNotFoundException($"Column with ID '{columnId}' does not exist");

                dataType = column.Type;
            }

            // The cell is read under the full reference if the table has such a column, otherwise
            // under the second part alone, such as 'col_5'; if neither exists the indexer throws.
            if (!data.Columns.Contains(columnReference))
                columnReference = referenceParts[1];

            object columnValue = data.Rows[rowIndex][columnReference];

            switch (dataType)
            {
                case DataType.Number:
                    // A null cell aborts the whole calculation, and CalculateDataTableCalculation
                    // then returns its default.
                    if (columnValue.GetType() == typeof(DBNull))
                        throw new CalculationDbNullException();

                    var convertedValue = Convert.ToDouble(columnValue);
                    var columnValueString = string.Format(CultureInfo.InvariantCulture, "{0}", convertedValue);
                    // Whole numbers get a '.0' suffix, so 5 is written as '5.0' and the expression
                    // reads a fractional literal rather than an integer.
                    columnValueString = columnValueString.Contains('.') ? columnValueString : columnValueString + ".0";

                    parsedCalculationString = parsedCalculationString.Replace(match.Value, columnValueString);
                    break;
                case DataType.Time:
                    if (columnValue.GetType() == typeof(DBNull))
                        throw new CalculationDbNullException();

                    // Time cells must hold TimeSpan values; they enter the expression as total
                    // seconds, e.g. 00:01:30 becomes '90', matching the seconds the caller turns
                    // back into a TimeSpan.
                    var convertedTimeValue = (TimeSpan)columnValue;

                    parsedCalculationString = parsedCalculationString.Replace(match.Value, string.Format(CultureInfo.InvariantCulture, "{0}", convertedTimeValue.TotalSeconds));
                    break;
            }
        }

        return parsedCalculationString;
    }

    /// <summary>
    /// Reduces each FUNC({child.column}) call to a number over the child table stored in the row at
    /// rowIndex.
    /// </summary>
    private string ParseChildCalculations(string calculationString, DataTable data, int rowIndex = 0)
    {
        var parsedCalculationString = calculationString;
        var extractAggregateRegex = new Regex(@"\b(\w+)\s*\(\s?\{\s?(.*?)\s?\}\s?\)");

        foreach (Match match in extractAggregateRegex.Matches(calculationString))
        {
            var childTableColumnString = match.Groups[2].Value;
            var childTableColumnSplit = childTableColumnString.Split('.');

            if (childTableColumnSplit.Length != 2)
                throw new ArgumentException("Child identifier string is invalid");

            var childTableIdString = childTableColumnSplit[0];

            // The part before the dot names a column whose cells hold whole child tables, so
            // 'SUM({child_4.col_9})' reads the table in column 'child_4'.
            if (!data.Columns.Contains(childTableIdString) || data.Columns[childTableIdString].DataType != typeof(DataTable))
                throw new KeyNotFoundException($"No value found for child name '{childTableIdString}'");

            var childTable = (DataTable)data.Rows[rowIndex][childTableIdString];

            // Inside the child table the column is looked up under the full text between the
            // braces, not just the part after the dot.
            if (!childTable.Columns.Contains(childTableColumnString))
                throw new KeyNotFoundException($"Column with ID '{childTableColumnString}' does not exist in child table '{childTableIdString}'");

            var result = CalculateFunction(match.Groups[1].Value.ToUpperInvariant(), childTable, childTableColumnString);

            parsedCalculationString = parsedCalculationString.Replace(match.Value, result.ToString(CultureInfo.InvariantCulture.NumberFormat));
        }

        return parsedCalculationString;
    }

    /// <summary>
    /// Aggregates one column over all rows; the name must already be upper case, an unknown name
    /// returns 0, and COUNT ignores the column's values.
    /// </summary>
    public decimal CalculateFunction(string function, DataTable table, string columnName)
    {
        decimal value = default;

        switch (function)
        {
            case "SUM":
                for (int i = 0; i < table.Rows.Count; i++)
                    value += ConvertValue(table, i, columnName);
                break;
            case "AVG":
                for (int i = 0; i < table.Rows.Count; i++)
                    value += ConvertValue(table, i, columnName);
                // An empty table divides by zero here and throws DivideByZeroException; values 1,
                // 2 and 4 give 7 / 3.
                value /= table.Rows.Count;
                break;
            case "MIN":
                // With no rows the starting bound is returned unchanged: decimal.MaxValue here,
                // and decimal.MinValue for MAX.
                var minValue = decimal.MaxValue;
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    var convertedValue = ConvertValue(table, i, columnName);
                    if (convertedValue < minValue)
                        minValue = convertedValue;
                }
                value = minValue;
                break;
            case "MAX":
                var maxValue = decimal.MinValue;
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    var convertedValue = ConvertValue(table, i, columnName);
                    if (convertedValue > maxValue)
                        maxValue = convertedValue;
                }
                value = maxValue;
                break;
            case "COUNT":
                value = table.Rows.Count;
                break;
        }

        return value;
    }

    /// <summary>
    /// Reads one cell as a decimal: doubles are converted, TimeSpans become total seconds and
    /// decimals pass through, while DBNull and every other type throw CalculationDbNullException,
    /// which CalculateDataTableCalculation turns into its default.
    /// </summary>
    private static decimal ConvertValue(DataTable table, int index, string columnName)
    {
        object value = table.Rows[index][columnName];

        if (value is double doubleValue)
        {
            return Convert.ToDecimal(doubleValue);
        }

        if (value is TimeSpan timeSpanValue)
        {
            return Convert.ToDecimal(timeSpanValue.TotalSeconds);
        }

        if (value is decimal decimalValue)
        {
            return decimalValue;
        }

        throw new CalculationDbNullException("This column type is not supported in calculations");
    }
}
