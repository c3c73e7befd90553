/*
 * Validates calculation strings by running them through ICalculator against synthetic data rather
 * than stored rows. It builds one-row tables from the data structures, with 1.0 in every Number
 * column and one second in every Time column, and folds the columns of merged structures into the
 * same table. ValidateCalculation first checks aggregate syntax against the structure's targets,
 * then adds one child table per Child target. ValidateConnectDataSetCalculation instead builds one
 * table per Base structure of the data set. Both methods return true when no exception escapes, so
 * errors are signalled only by throwing.
 */
using BraroLio.Shared.Database;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Text.RegularExpressions;

namespace BraroLio.Shared;

public class CalculatorValidator : ICalculatorValidator
{
    private readonly BraroLioDbContext _context;
    private readonly ICalculator _calculator;
    /// <summary>
    /// Only these column types may be used inside an aggregate.
    /// </summary>
    private readonly DataType[] ALLOWED_TYPES = new DataType[2] { DataType.Number, DataType.Time };
    /// <summary>
    /// Aggregate names accepted by ValidateChildCalculations; they match the cases
    /// CalculateFunction handles.
    /// </summary>
    private readonly string[] FUNCTIONS = new string[5] { "SUM", "AVG", "MIN", "MAX", "COUNT" };

    public CalculatorValidator(BraroLioDbContext context, ICalculator calculator)
    {
        _context = context;
        _calculator = calculator;
    }

    public bool ValidateConnectDataSetCalculation(string calculationString, int connectDataSetId)
    {
        var dataSet = new DataSet();

        // Get all basetables
        var connectDataTables = _context.Set<ConnectDataTable>()
            .Where(x => x.DataSetId == connectDataSetId)
            .Include(x => x.DataStructures)
            .Include(x => x.DataStructures)
            .ThenInclude(x => x.ConnectorDataStructure)
            .ThenInclude(x => x.DataStructure)
            .ThenInclude(x => x.Columns);

        var baseTables = new List<ConnectDataTableDataStructure>();

        // Only Base structures become tables, each named 'base_{Id}' after the structure's own id.
        foreach (ConnectDataTable connectDataTable in connectDataTables)
            baseTables.AddRange(connectDataTable.DataStructures.Where(x => x.Type == ConnectDataTableDataStructureType.Base));

        // Add all basetables to the validate dataset
        foreach (var dataTable in baseTables)
        {
            var tableId = $"base_{dataTable.Id}";
            var dt = dataSet.Tables.Add(tableId);
            // The row must exist before AddColumnsWithValues, which writes its placeholders into
            // row 0.
            dt.Rows.Add();
            AddColumnsWithValues(dataTable, ref dt);

            dataSet.Tables.Remove(dataSet.Tables[tableId]);
            dataSet.Tables.Add(dt);
        }

        // Any parse or compute error propagates to the caller, since neither this method nor the
        // calculator's data set path catches it.
        _calculator.CalculateConnectDataSetCalculation(calculationString, dataSet);

        return true;
    }

    public bool ValidateCalculation(string calculationString, string defaultValue, DataType returnType, ConnectDataTableDataStructure dataTableDataStructure, int? dataEditorRowColumnId = -1)
    {
        try
        {
            // CalculateDataTableCalculation swallows parse errors and returns the default, so
            // these checks are what make a malformed aggregate fail validation.
            ValidateChildCalculations(calculationString, dataTableDataStructure);

            var table = new DataTable();
            table.Rows.Add();

            AddColumnsWithValues(dataTableDataStructure, ref table);

            foreach (var subTable in dataTableDataStructure.Targets.Where(x => x.Type == ConnectDataTableDataStructureType.Child))
            {
                // The column name matches the 'child_{id}' part that ParseChildCalculations looks
                // up before the dot, and its cell holds a one-row child table with placeholder
                // columns.
                var subColumnKey = $"child_{subTable.Id}";

                table.Columns.Add(subColumnKey, typeof(DataTable));

                var subDataTable = new DataTable(subTable.Name);
                subDataTable.Rows.Add();

                AddColumnsWithValues(subTable, ref subDataTable);

                table.Rows[0][subColumnKey] = subDataTable;
            }

            // Runs on row 0; a defaultValue that does not parse for the return type, or a return
            // type other than Number or Time, throws here.
            var result = _calculator.CalculateDataTableCalculation(calculationString, defaultValue, dataTableDataStructure, table, returnType);

            if (result == DBNull.Value)
                throw new ArgumentException("Calculation string is invalid");

            return true;
        }
        catch (Exception e)
        {
            // Error messages are collected in the exception's Data under the column id, so callers
            // can map every failure to its editor column before the exception is rethrown. Data
            // takes no null key, so a null id stands for the default -1.
            dataEditorRowColumnId ??= -1;
            if (!e.Data.Contains(dataEditorRowColumnId))
                e.Data.Add(dataEditorRowColumnId, new List<string>());

            (e.Data[dataEditorRowColumnId] as List<string>).Add(e.Message);

            throw;
        }
    }

    private void ValidateChildCalculations(string calculationString, ConnectDataTableDataStructure dataTableDataStructure)
    {
        var extractAggregateRegex = new Regex(@"\b(\w+)\s*\(\s?\{\s?(.*?)\s?\}\s?\)");

        foreach (Match match in extractAggregateRegex.Matches(calculationString))
        {
            // For 'sum({child_4.col_9})' this splits into child 'child_4' with id 4 and column
            // 'col_9' with id text '9'; a group without a dot makes the indexing of the second
            // part throw.
            var aggregateString = match.Groups[2].Value;
            var columnSplit = aggregateString.Split('.');
            var childTableString = columnSplit[0];
            var columnString = columnSplit[1];
            var childTableSplit = childTableString.Split('_');
            var columnIdSplit = columnString.Split('_');

            if (childTableSplit.Length != 2 || columnIdSplit.Length != 2)
                throw new ArgumentException($"Child table '{childTableString}' with column '{columnString}' is not valid");

            if (!int.TryParse(childTableSplit[1], out int childIdInt))
                throw new ArgumentException($"Child with ID '{childTableSplit[1]}' is not a valid ID");

            // The name is upper-cased before lookup, so 'sum' and 'SUM' are both accepted.
            if (!FUNCTIONS.Contains(match.Groups[1].Value.ToUpper()))
                throw new NotSupportedException($"Function '{match.Groups[1].Value.ToUpper()}' is not a supported function");

            // The id is matched against all targets, whatever their type.
            if (!dataTableDataStructure.Targets.Any(x => x.Id == childIdInt))
                throw new KeyNotFoundException($"Target with ID '{childIdInt}' was not found in the list of childs");

            // Column ids are compared as text against the part after the underscore.
            if (!dataTableDataStructure.Targets.FirstOrDefault(x => x.Id == childIdInt).ConnectorDataStructure.DataStructure.Columns.Any(x => x.Id.ToString() == columnIdSplit[1]))
                throw new KeyNotFoundException($"Column with ID '{columnIdSplit[1]}' does not exist within child table '{childTableString}'");

            var columnType = dataTableDataStructure.Targets.FirstOrDefault(x => x.Id == childIdInt).ConnectorDataStructure.DataStructure.Columns.FirstOrDefault(x => x.Id.ToString() == columnIdSplit[1]).Type;

            if (!ALLOWED_TYPES.Contains(columnType))
                throw new NotSupportedException($"Data type '{columnType}' is not supported as a calculation");
        }
    }

    /// <summary>
    /// Adds one column per Number or Time column of the structure, keyed '{structure Key}.{column
    /// Key}', and fills row 0 with a placeholder, so data must already hold a row.
    /// </summary>
    private void AddColumnsWithValues(ConnectDataTableDataStructure dataTableDataStructure, ref DataTable data)
    {
        var lookupKeyPart = dataTableDataStructure.Key;

        foreach (var calculatedColumn in dataTableDataStructure.GetColumns().ToList())
        {
            var calculatedColumnKey = calculatedColumn.Key;
            var internalColumnKey = lookupKeyPart + "." + calculatedColumnKey;
            // Keys already present are skipped, so when merged structures share a key, the column
            // added first stays.
            if (!data.Columns.Contains(internalColumnKey))
            {
                switch (calculatedColumn.Type)
                {
                    case DataType.Number:
                        data.Columns.Add(internalColumnKey, typeof(double));
                        // Placeholders are non-zero, so dividing by a referenced column does not
                        // divide by zero during validation.
                        data.Rows[0][internalColumnKey] = 1.0;
                        break;

                    case DataType.Time:
                        data.Columns.Add(internalColumnKey, typeof(TimeSpan));
                        data.Rows[0][internalColumnKey] = TimeSpan.FromSeconds(1.0);
                        break;

                    default:
                        // Columns of other types are left out of the table.
                        continue;
                }
            }
        }

        // Merged structures add their columns to this same table, recursively through their own
        // merges.
        var mergedTables = dataTableDataStructure.Targets.Where(x => x.Type == ConnectDataTableDataStructureType.Merge);

        foreach (var mergedDataStructure in mergedTables)
        {
            AddColumnsWithValues(mergedDataStructure, ref data);
        }
    }
}
