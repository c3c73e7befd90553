/*
 * Filters the rows of ADO.NET DataTables in three ways. The first turns a brace-token expression
 * into DataTable.Select syntax. The second applies FilterRow conditions joined by AND and OR,
 * checking each row against column types looked up in the table's base data structure. The third
 * applies query parameters that must all hold. Both typed overloads hand each comparison to
 * private helpers, which parse the row value and the comparison value by the column's DataType,
 * and business-hours checks go to the injected service using the current time. The Select overload
 * always builds a new table, while the two typed overloads return the input table itself when they
 * have nothing to filter by.
 */
using BraroLio.Shared.BusinessHoursNS;
using BraroLio.Shared.Database.Aggregation;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DataManipulation.DataEditing;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models;
using BraroLio.Shared.Models.DTOs;
using Newtonsoft.Json;
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraroLio.Shared.Querying
{
    /// <summary>
    /// The only state is the business-hours service, but CheckFilterOnRow may add a "{time}" entry
    /// to the column dictionary its caller passes in, so that dictionary changes across calls.
    /// </summary>
    public class Querier : IQuerier
    {
        /// <summary>
        /// Read only when a filter names the "{business_hours}" column, to test the current time
        /// against deserialized business hours.
        /// </summary>
        private IBusinessHoursOperations _businessHoursOperations;


        public Querier(IBusinessHoursOperations businessHoursOperations)
        {
            _businessHoursOperations = businessHoursOperations;
        }

        /// <summary>
        /// Returns a new table with the same columns, holding copies of the rows that satisfy the
        /// expression once ParseExpressionString has turned it into Select syntax. The input table
        /// is not changed, and Select throws for any text the DataTable expression engine rejects.
        /// </summary>
        public DataTable RunQuery(string expression, DataTable data)
        {
            // Clone copies only the schema, so the result starts with no rows.
            var tableOut = data.Clone();
            tableOut.TableName = data.TableName;

            string queryString = ParseExpressionString(expression, data);
            var rows = data.Select(queryString);

            foreach (DataRow row in rows)
            {
                // Adding the ItemArray creates a fresh row in the result from the values alone,
                // not a link to the source row.
                tableOut.Rows.Add(row.ItemArray);
            }
            return tableOut;
        }

        /// <summary>
        /// Rewrites an expression into DataTable filter syntax. For example, {price} &gt; 5
        /// &amp;&amp; {name} = "x" becomes [price] &gt; 5 AND [name] = 'x' when both columns exist.
        /// It throws KeyNotFoundException for the first token that names no column of the table.
        /// </summary>
        public string ParseExpressionString(string expression, DataTable data)
        {
            var expressionDataTable = expression;
            var matches = GetColumnMatches(expression);
            for (int i = 0; i < matches.Count; i++)
            {
                // Strips the braces, so "{price}" becomes "price". An empty "{}" gives an empty
                // name, which no column matches, so it throws.
                string columnIdString = matches[i].Value.Substring(1, matches[i].Length - 2);
                if (!data.Columns.Contains(columnIdString))
                    throw new KeyNotFoundException("No value found for column id '" + columnIdString + "'");

                // Replace swaps every occurrence of the token at once, so a repeated token is
                // fully handled on its first match and later matches find nothing left to replace.
                // Square brackets let column names with spaces or symbols work in Select.
                expressionDataTable = expressionDataTable.Replace(matches[i].Value, "[" + data.Columns[columnIdString].ColumnName + "]");
            }

            // These replacements run over the whole string, including text inside quoted values,
            // so a literal "&&" inside a value also becomes AND.
            expressionDataTable = expressionDataTable.Replace("&&", "AND");
            expressionDataTable = expressionDataTable.Replace("||", "OR");
            // Select string literals use single quotes. Quotes are swapped before backslashes are
            // removed, so an escaped \" ends up as a plain single quote.
            expressionDataTable = expressionDataTable.Replace("\"", "'");
            expressionDataTable = expressionDataTable.Replace("\\", "");
            return expressionDataTable;
        }

        private MatchCollection GetColumnMatches(string expression)
        {
            // The lazy pattern makes "{a} > {b}" yield two matches, "{a}" and "{b}", rather than
            // one match spanning both. Braces inside a token are not supported.
            Regex regex = new Regex("{(.*?)}");
            return regex.Matches(expression);
        }

        private MatchCollection GetValueMatches(string expression)
        {
            Regex regex = new Regex("\"(.*?)\"");
            return regex.Matches(expression);
        }


        /// <summary>
        /// Keeps the rows that CheckFilterOnRow accepts. Only filter rows with both a column and at
        /// least one comparison value take part, so an IsEmpty or IsNotEmpty filter without values
        /// is dropped here. When no filter remains, the input table itself is returned, not a copy.
        /// </summary>
        public DataTable RunQuery(DataTable data, List<FilterRow> filterRows, ConnectDataTable dataTable, Func<string, List<IColumn>, List<AggregationColumn>, Column> mapCustomColumn = null)
        {
            var tableOut = data.Clone();
            // The type map is keyed by the DataTable's own column names, so each FilterColumn must
            // equal one of those names to be compared.
            var columns = GetColumnsFromTable(data.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList(), dataTable, mapCustomColumn);
            var filterRowsToUse = filterRows.Where(x => !x.FilterColumn.IsNullOrEmpty() && !x.ComparisonValues.IsNullOrEmpty());
            if (!filterRowsToUse.Any())
                return data;
            // BeginLoadData suspends notifications, index upkeep and constraints while rows are
            // imported, and EndLoadData turns them back on.
            tableOut.BeginLoadData();
            foreach (DataRow row in data.Rows)
            {
                // The delegate reads the row value by column name, and ImportRow copies both the
                // values and the row state into the result.
                if (CheckFilterOnRow(filterColumn => row[filterColumn], filterRowsToUse.ToList(), columns))
                    tableOut.ImportRow(row);
            }
            tableOut.EndLoadData();
            return tableOut;
        }


        /// <summary>
        /// Evaluates the filters left to right as OR-separated groups of AND conditions. An OR ends
        /// a true group at once, an AND after a false result is skipped, and an OR after a false
        /// result starts a new group. For example, with A false, B true and C false, "A OR B AND C"
        /// evaluates B, then C, and returns false, while "A AND B OR C" skips B and returns C's
        /// result.
        /// </summary>
        public bool CheckFilterOnRow(Func<string, object> getColumnValue, List<FilterRow> filterRows, Dictionary<string, IColumn> columns)
        {
            // Starting at false means a row passes only if some filter actually evaluates to true;
            // if every filter is skipped, the result is false.
            var rowFulfilled = false;
            for (int j = 0; j < filterRows.Count; j++)
            {
                var filter = filterRows[j];
                if (filter.FilterColumn == "")
                    continue;

                // A true result joined with OR stays true, also after a "{business_hours}" row,
                // which skips the check at the end of the loop.
                if (j > 0 && rowFulfilled && filter.ConjunctiveOperator == ConjunctiveOperator.OR)
                    break;

                // An AND filter is evaluated only after a true result, so a false group stays
                // false until the next OR, with no need to compare the rest of the group.
                if (j == 0 || filter.ConjunctiveOperator != ConjunctiveOperator.AND || rowFulfilled)
                {
                    // A filter with no comparison values is evaluated only for IsEmpty and
                    // IsNotEmpty, because every other sign reads at least ComparisonValues[0].
                    if ((filter.ComparisonValues is not null && filter.ComparisonValues.Count != 0) || filter.ComparisonSign is ComparisonSign.IsEmpty or ComparisonSign.IsNotEmpty)
                    {
                        object rawValueObject;
                        switch (filter.FilterColumn)
                        {
                            case "{time}":
                                // The current local time, formatted like "14:05:09", is compared
                                // as a Time. A Time column entry is registered in the caller's
                                // dictionary so that the lookup below finds it.
                                rawValueObject = DateTime.Now.ToString("HH:mm:ss");
                                if (!columns.ContainsKey("{time}"))
                                    columns.Add("{time}", new Column() { Type = DataType.Time });
                                break;

                            case "{business_hours}":
                                // Only In and NotIn apply to business hours; any other sign leaves
                                // the result as it was and moves on to the next filter.
                                if (filter.ComparisonSign is not (ComparisonSign.In or ComparisonSign.NotIn))
                                    continue;

                                if (filter.ComparisonValues.Count == 1)
                                {
                                    // A single value is JSON for the business hours, checked
                                    // against DateTime.Now; NotIn inverts the answer.
                                    var businessHours = System.Text.Json.JsonSerializer.Deserialize<BusinessHours>(filter.ComparisonValues[0]);
                                    rowFulfilled = _businessHoursOperations.CheckIfWithinBusinessHours(businessHours!, DateTime.Now);
                                    if (filter.ComparisonSign == ComparisonSign.NotIn)
                                        rowFulfilled = !rowFulfilled;
                                    continue;
                                }
                                else if (filter.ComparisonValues.Count == 2)
                                {
                                    // With two values, the first is passed to the service as the
                                    // break-time argument and the second as the business hours.
                                    var startBreakTime = System.Text.Json.JsonSerializer.Deserialize<BusinessHours>(filter.ComparisonValues[0]);
                                    var businessHours = System.Text.Json.JsonSerializer.Deserialize<BusinessHours>(filter.ComparisonValues[1]);
                                    rowFulfilled = _businessHoursOperations.CheckIfWithinBusinessHours(businessHours, DateTime.Now, startBreakTime);
                                    if (filter.ComparisonSign == ComparisonSign.NotIn)
                                        rowFulfilled = !rowFulfilled;
                                    continue;
                                }
                                // Any other number of values leaves rowFulfilled unchanged.
                                continue;

                            default:
                                // Every other name is read from the row through the caller's
                                // delegate, which in RunQuery is the DataRow indexer.
                                rawValueObject = getColumnValue(filter.FilterColumn);
                                break;
                        }

                        // A filter on a column missing from the map, such as a name containing
                        // "child_", leaves rowFulfilled as it was.
                        if (columns.ContainsKey(filter.FilterColumn))
                        {
                            var column = columns[filter.FilterColumn];
                            switch (filter.ComparisonSign)
                            {
                                case ComparisonSign.Equal:
                                    // The single-value signs use only ComparisonValues[0]; any
                                    // further values are ignored.
                                    rowFulfilled = IsEqual(rawValueObject.ToString()!, filter.ComparisonValues[0], column.Type);
                                    break;
                                case ComparisonSign.NotEqual:
                                    rowFulfilled = IsNotEqual(rawValueObject.ToString()!, filter.ComparisonValues[0], column.Type);
                                    break;
                                case ComparisonSign.BiggerThanOrEqual:
                                    rowFulfilled = IsGreaterThanOrEqual(rawValueObject.ToString()!, filter.ComparisonValues[0], column.Type);
                                    break;
                                case ComparisonSign.LessThanOrEqual:
                                    rowFulfilled = IsLessThanOrEqual(rawValueObject.ToString()!, filter.ComparisonValues[0], column.Type);
                                    break;
                                case ComparisonSign.Includes:
                                    rowFulfilled = Includes(rawValueObject, filter.ComparisonValues[0], column.Type, true);
                                    break;
                                case ComparisonSign.NotIncludes:
                                    rowFulfilled = Includes(rawValueObject, filter.ComparisonValues[0], column.Type, false);
                                    break;
                                case ComparisonSign.In:
                                    // In and NotIn pass the whole list, and list columns match
                                    // when any of their elements is in it.
                                    rowFulfilled = In(rawValueObject, filter.ComparisonValues, column.Type, column.IsList, true);
                                    break;
                                case ComparisonSign.NotIn:
                                    rowFulfilled = In(rawValueObject, filter.ComparisonValues, column.Type, column.IsList, false);
                                    break;
                                case ComparisonSign.InBetween:
                                    rowFulfilled = InBetween(rawValueObject.ToString()!, filter.ComparisonValues, column.Type, true);
                                    break;
                                case ComparisonSign.NotInBetween:
                                    rowFulfilled = InBetween(rawValueObject.ToString()!, filter.ComparisonValues, column.Type, false);
                                    break;
                                case ComparisonSign.IsEmpty:
                                    rowFulfilled = IsEmpty(rawValueObject, column.IsList);
                                    break;
                                case ComparisonSign.IsNotEmpty:
                                    rowFulfilled = !IsEmpty(rawValueObject, column.IsList);
                                    break;
                                case ComparisonSign.StartsWith:
                                    rowFulfilled = StartsWith(rawValueObject, filter.ComparisonValues[0], true);
                                    break;
                                case ComparisonSign.EndsWith:
                                    rowFulfilled = EndsWith(rawValueObject, filter.ComparisonValues[0], true);
                                    break;
                                case ComparisonSign.Contains:
                                    rowFulfilled = InString(rawValueObject.ToString()!, filter.ComparisonValues[0], true);
                                    break;
                                case ComparisonSign.DoesNotContain:
                                    rowFulfilled = InString(rawValueObject.ToString()!, filter.ComparisonValues[0], false);
                                    break;

                                // An unsupported sign leaves the result unchanged and also skips
                                // the early-exit check below.
                                default: continue;
                            }
                            // Stops after the last filter, or when the result is true and the next
                            // filter is an OR. For example, if A is true in "A OR B", B is never
                            // read.
                            if (j + 1 >= filterRows.Count || (rowFulfilled && filterRows[j + 1].ConjunctiveOperator == ConjunctiveOperator.OR))
                                break;
                        }

                    }
                }
            }

            return rowFulfilled;
        }

        /// <summary>
        /// Maps a data-editor column to the type its comparisons use. A Calculation column keeps
        /// its own configured type, a BusinessHours column compares as a Boolean, and every other
        /// kind compares as Text.
        /// </summary>
        private static DataType GetDataEditorColumnDataType(DataEditorColumn dataEditorColumn)
        {
            return dataEditorColumn.ColumnType switch
            {
                DataEditorColumnType.Calculation => dataEditorColumn.Type,
                DataEditorColumnType.BusinessHours => DataType.Boolean,
                _ => DataType.Text,
            };
        }

        /// <summary>
        /// Builds the map from column name to column description that the comparisons use to pick
        /// their parsing. Names the code cannot resolve get no entry, and filters on such names
        /// leave the result unchanged.
        /// </summary>
        public Dictionary<string, IColumn> GetColumnsFromTable(List<string> columnNames, ConnectDataTable dataTable, Func<string, List<IColumn>, List<AggregationColumn>, Column> mapCustomColumn = null)
        {
            var columns = new Dictionary<string, IColumn>();
            // First throws InvalidOperationException when the table has no Base data structure.
            var baseDataStructure = dataTable.DataStructures.First(x => x.Type == ConnectDataTableDataStructureType.Base);
            var baseDataStructureColumns = baseDataStructure.GetColumns(true, false, false);
            var baseDataStructureDataEditorColumns = baseDataStructure.GetDataEditorColumns(true, false);


            foreach (var columnName in columnNames)
            {
                if (mapCustomColumn != null)
                {
                    // A custom mapping, when given and non-null, wins over all of the name rules
                    // below.
                    var mappedCustomColumn = mapCustomColumn(columnName, baseDataStructureColumns, baseDataStructure.AggregationColumns);
                    if (mappedCustomColumn != null)
                    {
                        columns.Add(columnName, mappedCustomColumn);
                        continue;
                    }
                }

                // These two fixed names are always compared as plain text scalars.
                if (columnName == "timeOfLastReceivedUpdate")
                {
                    columns.Add(columnName, new Column()
                    {
                        Id = 0,
                        Type = DataType.Text,
                        IsList = false
                    });
                    continue;
                }
                else if (columnName == "id")
                {
                    columns.Add(columnName, new Column()
                    {
                        Id = 0,
                        Type = DataType.Text,
                        IsList = false
                    });
                    continue;
                }
                else if (columnName.Contains("child_"))
                {
                    // Names containing "child_" get no entry at all, so they are never compared.
                    continue;
                }

                var parsedColumnName = columnName;
                if (columnName.Contains('.'))
                {
                    // Drops a prefix before the first dot, so "t.col_7" becomes "col_7". With more
                    // dots, only the second segment is kept.
                    parsedColumnName = columnName.Split('.')[1];
                }

                // "col_12" splits into "col" and "12". A name without '_' makes the index below
                // throw IndexOutOfRangeException, and a suffix that is not an integer adds no
                // entry.
                var columnNameParts = parsedColumnName.Split('_');
                int columnId;

                if (int.TryParse(columnNameParts[1], out columnId))
                {
                    // The "decol" prefix looks the id up among data-editor columns and builds a
                    // scalar Column whose type comes from GetDataEditorColumnDataType.
                    if (columnNameParts[0] == "decol")
                    {
                        var dataEditorColumn = baseDataStructureDataEditorColumns.FirstOrDefault(x => x.Id == columnId);
                        if (dataEditorColumn is not null)
                        {
                            var type = GetDataEditorColumnDataType(dataEditorColumn);

                            columns.Add(columnName, new Column()
                            {
                                Id = 0,
                                Type = type,
                                IsList = false,
                            });
                        }

                    }
                    else
                    {
                        // Any other prefix is treated as a base column, so "x_3" maps to the base
                        // column with Id 3. If no such column exists, no entry is added.
                        var column = baseDataStructureColumns.FirstOrDefault(x => x.Id == columnId);
                        if (column is not null)
                            columns.Add(columnName, column);
                    }
                }
            }

            return columns;
        }


        /// <summary>
        /// Keeps the rows that satisfy every query parameter, so the parameters are effectively
        /// joined by AND. When there are no parameters, the input table itself is returned.
        /// </summary>
        public DataTable RunQuery(DataTable data, List<QueryParameterDTO> queryParameters, List<Column> columns, Func<string, List<IColumn>, List<AggregationColumn>, Column> mapCustomColumn = null)
        {
            var tableOut = data.Clone();
            if (!queryParameters.Any())
                return data;

            tableOut.BeginLoadData();
            foreach (DataRow row in data.Rows)
            {
                // Starts true so that a row with only skipped parameters passes. A skipped
                // parameter cannot reset a false result, because the loop stops at the first
                // false.
                bool rowFulfilled = true;
                foreach (var queryParameter in queryParameters)
                {
                    int columnId;

                    // "col_7" yields 7. If the parse fails, columnId stays 0 and is matched
                    // against a column with Id 0, and an id without '_' throws.
                    int.TryParse(queryParameter.ColumnId.Split('_')[1], out columnId);
                    var column = columns.FirstOrDefault(x => x.Id == columnId);

                    // A parameter with no data places no condition on the row.
                    if (queryParameter.Data is null || queryParameter.Data.Count == 0)
                        continue;

                    switch (queryParameter.Type)
                    {
                        case QueryParameterType.Equals:
                            if (queryParameter.Data[0].ToString().IsNullOrEmpty())
                                continue;
                            rowFulfilled = IsEqual(row[column.Key].ToString(), queryParameter.Data[0], column.Type);
                            break;

                        case QueryParameterType.NotEquals:
                            if (queryParameter.Data[0].ToString().IsNullOrEmpty())
                                continue;
                            rowFulfilled = IsNotEqual(row[column.Key].ToString(), queryParameter.Data[0], column.Type);
                            break;
                        // GreaterThan and LessThan call the OrEqual helpers, so a row value equal
                        // to the bound passes.
                        case QueryParameterType.GreaterThan:
                            if (queryParameter.Data[0].ToString().IsNullOrEmpty())
                                continue;
                            rowFulfilled = IsGreaterThanOrEqual(row[column.Key].ToString(), queryParameter.Data[0], column.Type);
                            break;

                        case QueryParameterType.LessThan:
                            if (queryParameter.Data[0].ToString().IsNullOrEmpty())
                                continue;
                            rowFulfilled = IsLessThanOrEqual(row[column.Key].ToString(), queryParameter.Data[0], column.Type);
                            break;

                        case QueryParameterType.Contains:
                            if (queryParameter.Data[0].ToString().IsNullOrEmpty())
                                continue;
                            rowFulfilled = InString(row[column.Key].ToString(), queryParameter.Data[0], true);
                            break;

                        // InBetween needs both bounds, so a parameter with fewer than two entries
                        // is skipped.
                        case QueryParameterType.InBetween:
                            if (queryParameter.Data.Count < 2 || queryParameter.Data[0].ToString().IsNullOrEmpty() || queryParameter.Data[1].ToString().IsNullOrEmpty())
                                continue;
                            // Passes the whole data list, so bounds may come in either order.
                            rowFulfilled = InBetween(row[column.Key].ToString(), queryParameter.Data, column.Type, true);
                            break;

                        default: continue;
                    }

                    // The first failing parameter rejects the row without checking the rest.
                    if (!rowFulfilled)
                        break;

                }
                if (rowFulfilled)
                    tableOut.ImportRow(row);
            }
            tableOut.EndLoadData();
            return tableOut;
        }


        /// <summary>
        /// Both sides must parse as the column's type, or the result is false. Numbers use
        /// double.TryParse with the current culture, so "5" equals "5.0", and Booleans accept
        /// "true" and "false" in any case.
        /// </summary>
        private static bool IsEqual(string rowValueString, string comparisonValueString, DataType type)
        {
            switch (type)
            {
                case DataType.Number:
                    var successfullyParsedDoubleRowItem = double.TryParse(rowValueString, out var rowItemAsDouble);
                    var successfullyParsedDoubleComparisonItem = double.TryParse(comparisonValueString, out var comparisonItemAsDouble);
                    return successfullyParsedDoubleRowItem && successfullyParsedDoubleComparisonItem && (rowItemAsDouble == comparisonItemAsDouble);

                case DataType.Boolean:
                    var successfullyParsedBoolRowItem = bool.TryParse(rowValueString, out var rowItemAsBool);
                    var successfullyParsedBoolComparisonItem = bool.TryParse(comparisonValueString, out var comparisonItemAsBool);
                    return successfullyParsedBoolRowItem && successfullyParsedBoolComparisonItem && rowItemAsBool == comparisonItemAsBool;

                // The comparison value must contain a colon (see TryParseTimeSpan), while the row
                // value is parsed without that rule.
                case DataType.Time:
                    var successfullyParsedTimeRowItem = TimeSpan.TryParse(rowValueString, out var rowItemAsTimeSpan);
                    var successfullyParsedTimeComparisonItem = TryParseTimeSpan(comparisonValueString, out var comparisonItemAsTimeSpan);
                    return successfullyParsedTimeRowItem && successfullyParsedTimeComparisonItem && rowItemAsTimeSpan == comparisonItemAsTimeSpan;

                // The row date is converted to Unix milliseconds, and the comparison value must be
                // a Unix millisecond count. DateTimeOffset applies the local offset to Local and
                // Unspecified dates, so an equal match needs the exact millisecond.
                case DataType.DateTime:
                    var parsed = DateTime.TryParse(rowValueString, out var rowItemAsDateTime);
                    if (!parsed)
                    {
                        return false;
                    }
                    var unixRowItem = new DateTimeOffset(rowItemAsDateTime).ToUnixTimeMilliseconds();
                    var successfullyParsedUnixComparisonItem = long.TryParse(comparisonValueString, out var unixComparisonItem);
                    return successfullyParsedUnixComparisonItem && (unixRowItem == unixComparisonItem);

                default:
                    // Text and any other type use ordinal, case-sensitive string equality.
                    return rowValueString == comparisonValueString;
            }

        }

        /// <summary>
        /// This is not the negation of IsEqual, because a value that fails to parse returns false
        /// here too. For example, the Number "abc" against "5" fails both IsEqual and IsNotEqual.
        /// </summary>
        private static bool IsNotEqual(string rowValueString, string comparisonValueString, DataType type)
        {
            switch (type)
            {
                case DataType.Number:
                    var successfullyParsedDoubleRowItem = double.TryParse(rowValueString, out var rowItemAsDouble);
                    var successfullyParsedDoubleComparisonItem = double.TryParse(comparisonValueString, out var comparisonItemAsDouble);
                    return successfullyParsedDoubleRowItem && successfullyParsedDoubleComparisonItem && (rowItemAsDouble != comparisonItemAsDouble);

                case DataType.Boolean:
                    var successfullyParsedBoolRowItem = bool.TryParse(rowValueString, out var rowItemAsBool);
                    var successfullyParsedBoolComparisonItem = bool.TryParse(comparisonValueString, out var comparisonItemAsBool);
                    return successfullyParsedBoolRowItem && successfullyParsedBoolComparisonItem && rowItemAsBool != comparisonItemAsBool;

                case DataType.Time:
                    var successfullyParsedTimeRowItem = TimeSpan.TryParse(rowValueString, out var rowItemAsTimeSpan);
                    var successfullyParsedTimeComparisonItem = TryParseTimeSpan(comparisonValueString, out var comparisonItemAsTimeSpan);
                    return successfullyParsedTimeRowItem && successfullyParsedTimeComparisonItem && rowItemAsTimeSpan != comparisonItemAsTimeSpan;

                case DataType.DateTime:
                    var parsed = DateTime.TryParse(rowValueString, out var rowItemAsDateTime);
                    if (!parsed)
                    {
                        return false;
                    }
                    var unixRowItem = new DateTimeOffset(rowItemAsDateTime).ToUnixTimeMilliseconds();
                    var successfullyParsedUnixComparisonItem = long.TryParse(comparisonValueString, out var unixComparisonItem);
                    return successfullyParsedUnixComparisonItem && (unixRowItem != unixComparisonItem);

                default:
                    return rowValueString != comparisonValueString;
            }

        }

        /// <summary>
        /// A list column counts as empty unless it holds a non-empty list, such as the List&lt;T&gt;
        /// of the default tables. Any other value type also counts as empty. For scalar columns,
        /// null or an empty string counts as empty.
        /// </summary>
        private static bool IsEmpty(object rawValueObject, bool isList)
        {
            if (isList)
            {
                return rawValueObject is not System.Collections.IList rawValueAsList || rawValueAsList.Count == 0;
            }
            return rawValueObject is null || rawValueObject.ToString() == string.Empty;
        }

        /// <summary>
        /// Only Time and DateTime get their own parsing. Number, Text, Boolean and every other type
        /// are compared as doubles, so a text value such as "abc" never passes.
        /// </summary>
        private static bool IsGreaterThanOrEqual(string rowValueString, string comparisonValueString, DataType type)
        {
            switch (type)
            {
                case DataType.Time:
                    var successfullyParsedTimeRowItem = TimeSpan.TryParse(rowValueString, out var rowItemAsTimeSpan);
                    var successfullyParsedTimeComparisonItem = TryParseTimeSpan(comparisonValueString, out var comparisonItemAsTimeSpan);
                    return successfullyParsedTimeRowItem && successfullyParsedTimeComparisonItem && rowItemAsTimeSpan >= comparisonItemAsTimeSpan;

                case DataType.DateTime:
                    var parsed = DateTime.TryParse(rowValueString, out var rowItemAsDateTime);
                    if (!parsed)
                    {
                        return false;
                    }
                    var unixRowItem = new DateTimeOffset(rowItemAsDateTime).ToUnixTimeMilliseconds();
                    var successfullyParsedUnixComparisonItem = long.TryParse(comparisonValueString, out var unixComparisonItem);
                    // The comparison !(row < bound) is the same as row >= bound, measured in Unix
                    // milliseconds.
                    return successfullyParsedUnixComparisonItem && (!(unixRowItem < unixComparisonItem));

                default:
                    var successfullyParsedDoubleRowItem = double.TryParse(rowValueString, out var rowItemAsDouble);
                    var successfullyParsedDoubleComparisonItem = double.TryParse(comparisonValueString, out var comparisonItemAsDouble);
                    return successfullyParsedDoubleRowItem && successfullyParsedDoubleComparisonItem && (rowItemAsDouble >= comparisonItemAsDouble);

            }
        }

        private static bool IsLessThanOrEqual(string rowValueString, string comparisonValueString, DataType type)
        {
            switch (type)
            {
                case DataType.Time:
                    var successfullyParsedTimeRowItem = TimeSpan.TryParse(rowValueString, out var rowItemAsTimeSpan);
                    var successfullyParsedTimeComparisonItem = TryParseTimeSpan(comparisonValueString, out var comparisonItemAsTimeSpan);
                    return successfullyParsedTimeRowItem && successfullyParsedTimeComparisonItem && rowItemAsTimeSpan <= comparisonItemAsTimeSpan;

                case DataType.DateTime:
                    var parsed = DateTime.TryParse(rowValueString, out var rowItemAsDateTime);
                    if (!parsed)
                    {
                        return false;
                    }
                    var unixRowItem = new DateTimeOffset(rowItemAsDateTime).ToUnixTimeMilliseconds();
                    var successfullyParsedUnixComparisonItem = long.TryParse(comparisonValueString, out var unixComparisonItem);
                    return successfullyParsedUnixComparisonItem && (!(unixRowItem > unixComparisonItem));

                default:
                    var successfullyParsedDoubleRowItem = double.TryParse(rowValueString, out var rowItemAsDouble);
                    var successfullyParsedDoubleComparisonItem = double.TryParse(comparisonValueString, out var comparisonItemAsDouble);
                    return successfullyParsedDoubleRowItem && successfullyParsedDoubleComparisonItem && (rowItemAsDouble <= comparisonItemAsDouble);
            }
        }

        /// <summary>
        /// Serializes the row value to JSON and reads it back as a typed list, so a row holding
        /// [1,2,3] with the comparison "2" gives true. wantedResult false turns this into
        /// NotIncludes. A null row value becomes a null list, giving false, and a value that is not
        /// a JSON array makes the deserialization throw.
        /// </summary>
        private static bool Includes(object rowValueObject, string comparisonValueString, DataType type, bool wantedResult)
        {
            var rawValueString = JsonConvert.SerializeObject(rowValueObject);
            switch (type)
            {
                case DataType.Number:
                    var rawValueNumberList = JsonConvert.DeserializeObject<List<double>>(rawValueString);
                    var successfullyParsedDoubleComparisonItem = double.TryParse(comparisonValueString, out var comparisonItemAsDouble);
                    return successfullyParsedDoubleComparisonItem && rawValueNumberList != null && rawValueNumberList.Contains(comparisonItemAsDouble) == wantedResult;

                case DataType.Boolean:
                    var rawValueBoolList = JsonConvert.DeserializeObject<List<bool>>(rawValueString);
                    var successfullyParsedBoolComparisonItem = bool.TryParse(comparisonValueString, out var comparisonItemAsBool);
                    return successfullyParsedBoolComparisonItem && rawValueBoolList != null && rawValueBoolList.Contains(comparisonItemAsBool) == wantedResult;

                case DataType.Time:
                    var rawValueTimeList = JsonConvert.DeserializeObject<List<TimeSpan>>(rawValueString);
                    var successfullyParsedTimeComparisonItem = TryParseTimeSpan(comparisonValueString, out var comparisonItemAsTimeSpan);
                    return successfullyParsedTimeComparisonItem && rawValueTimeList != null && rawValueTimeList.Contains(comparisonItemAsTimeSpan) == wantedResult;

                // List dates become Unix milliseconds to match the comparison value, as in
                // IsEqual.
                case DataType.DateTime:
                    var rawValueDateTimeList = JsonConvert.DeserializeObject<List<DateTime>>(rawValueString);
                    if (rawValueDateTimeList is null)
                        return false;
                    var rawValueUnixList = rawValueDateTimeList.Select(x => new DateTimeOffset(x).ToUnixTimeMilliseconds());
                    var successfullyParsedUnixComparisonItem = long.TryParse(comparisonValueString, out var comparisonItemAsLong);
                    return successfullyParsedUnixComparisonItem && rawValueUnixList.Contains(comparisonItemAsLong) == wantedResult;

                default:
                    var rawValueStringList = JsonConvert.DeserializeObject<List<string>>(rawValueString);
                    return rawValueStringList != null && rawValueStringList.Contains(comparisonValueString) == wantedResult;

            }

        }

        /// <summary>
        /// The bounds may come in either order, because min and max are taken. For example
        /// ["10","2"] gives the range 2 to 10, so 5 is in range. Both ends are inclusive. Fewer
        /// than two values, any empty value, or bounds that do not parse as the column's type give
        /// false for both wantedResult settings.
        /// </summary>
        private static bool InBetween(string rowValueString, List<string> comparisonValues, DataType type, bool wantedResult)
        {
            // Enforces the two-bound rule before any parsing happens.
            if (comparisonValues.Count < 2 || comparisonValues.Contains(""))
                return false;

            // Turns the bounds into a JSON array of strings, such as ["08:00","17:00"], so that
            // Json.NET can read them as the column's type.
            var comparisonString = JsonConvert.SerializeObject(comparisonValues);
            switch (type)
            {
                case DataType.Time:
                    var successfullyParsedTimeRowItem = TimeSpan.TryParse(rowValueString, out var rowItemAsTimeSpan);
                    // Time bounds must each contain a colon and be readable as TimeSpan values;
                    // otherwise the result is false.
                    if (TryParseTimeSpanList(comparisonString, out var comparisonList))
                    {
                        var minComparisonItem = comparisonList.Min();
                        var maxComparisonItem = comparisonList.Max();
                        return successfullyParsedTimeRowItem && (rowItemAsTimeSpan >= minComparisonItem && rowItemAsTimeSpan <= maxComparisonItem) == wantedResult;
                    }
                    return false;
                case DataType.DateTime:
                    var parsed = DateTime.TryParse(rowValueString, out var rowItemAsDateTime);
                    if (!parsed)
                        return false;

                    try
                    {
                        // Here the bounds are read by Json.NET as date strings, not as Unix
                        // milliseconds. Text it cannot read throws, the exception is caught, and
                        // the method falls through to return false.
                        var comparisonListDateTime = JsonConvert.DeserializeObject<List<DateTime>>(comparisonString);
                        var minComparisonItemDateTime = comparisonListDateTime.Min();
                        var maxComparisonItemDateTime = comparisonListDateTime.Max();
                        return comparisonListDateTime != null && (rowItemAsDateTime >= minComparisonItemDateTime && rowItemAsDateTime <= maxComparisonItemDateTime) == wantedResult;
                    }
                    catch (Exception)
                    {
                        break;
                    }


                default:
                    // Every other type is compared as a number, like IsGreaterThanOrEqual; bounds
                    // that are not numbers are caught and end in false.
                    try
                    {
                        var successfullyParsedDoubleRowItem = double.TryParse(rowValueString, out var rowItemAsDouble);
                        var comparisonListDouble = JsonConvert.DeserializeObject<List<double>>(comparisonString);
                        var minComparisonItemAsDouble = comparisonListDouble.Min();
                        var maxComparisonItemAsDouble = comparisonListDouble.Max();
                        return successfullyParsedDoubleRowItem && comparisonListDouble != null && (rowItemAsDouble >= minComparisonItemAsDouble && rowItemAsDouble <= maxComparisonItemAsDouble) == wantedResult;
                    }
                    catch (Exception)
                    {
                        break;
                    }

            }
            return false;
        }

        /// <summary>
        /// Matches the row value against any of the comparison values. Number columns compare as
        /// doubles and all other types as ordinal strings. A list column matches when the two lists
        /// share at least one element, and wantedResult false gives NotIn.
        /// </summary>
        private static bool In(object rowValueObject, List<string> comparisonValues, DataType type, bool isList, bool wantedResult)
        {
            if (isList)
            {
                var rawValueString = JsonConvert.SerializeObject(rowValueObject);
                switch (type)
                {
                    case DataType.Number:
                        // Empty strings are removed before the values are read as numbers, so
                        // ["1","2",""] becomes [1,2]. A non-numeric value makes the
                        // deserialization throw.
                        var comparisonListDouble = JsonConvert.DeserializeObject<List<double>>(JsonConvert.SerializeObject(comparisonValues.Where(x => x != "")));
                        var rawValueNumberList = JsonConvert.DeserializeObject<List<double>>(rawValueString);
                        return comparisonListDouble != null && rawValueNumberList != null && comparisonListDouble.Intersect(rawValueNumberList).Any() == wantedResult;

                    default:
                        // String comparison keeps empty entries, so a list column containing ""
                        // matches a comparison list that also contains "".
                        var comparisonListString = JsonConvert.DeserializeObject<List<string>>(JsonConvert.SerializeObject(comparisonValues));
                        var rawValueStringList = JsonConvert.DeserializeObject<List<string>>(rawValueString);
                        return comparisonListString != null && rawValueStringList != null && comparisonListString.Intersect(rawValueStringList).Any() == wantedResult;

                }

            }
            else
            {
                switch (type)
                {
                    case DataType.Number:
                        var comparisonListDouble = JsonConvert.DeserializeObject<List<double>>(JsonConvert.SerializeObject(comparisonValues.Where(x => x != "")));
                        var successfullyParsedDoubleRowItem = double.TryParse(rowValueObject.ToString()!, out var rowItemAsDouble);
                        // The scalar row value must parse as a double, or the result is false for
                        // both In and NotIn.
                        return comparisonListDouble != null && successfullyParsedDoubleRowItem && comparisonListDouble.Contains(rowItemAsDouble) == wantedResult;
                    default:
                        var comparisonListString = JsonConvert.DeserializeObject<List<string>>(JsonConvert.SerializeObject(comparisonValues));
                        var rawValueAsStringFromObject = rowValueObject.ToString();
                        // A scalar text row matches only an exact, case-sensitive entry, so "A" is
                        // not in ["a"].
                        return comparisonListString != null && comparisonListString.Contains(rawValueAsStringFromObject) == wantedResult;
                }
            }
        }

        /// <summary>
        /// Case-insensitive ordinal substring test; wantedResult false gives DoesNotContain. The
        /// two methods below follow the same pattern for prefixes and suffixes.
        /// </summary>
        private static bool InString(object rowValueObject, string comparisonValue, bool wantedResult)
        {
            return rowValueObject.ToString().Contains(comparisonValue, StringComparison.OrdinalIgnoreCase) == wantedResult;
        }

        private static bool StartsWith(object rowValueObject, string comparisonValue, bool wantedResult)
        {
            return rowValueObject.ToString().StartsWith(comparisonValue, StringComparison.OrdinalIgnoreCase) == wantedResult;
        }
        private static bool EndsWith(object rowValueObject, string comparisonValue, bool wantedResult)
        {
            return rowValueObject.ToString().EndsWith(comparisonValue, StringComparison.OrdinalIgnoreCase) == wantedResult;
        }

        /// <summary>
        /// TimeSpan.TryParse reads "8" as eight days, so a colon is required before a value counts
        /// as a time of day. The out value is set to Zero first because the short-circuit can skip
        /// TryParse, and an out parameter must always be assigned.
        /// </summary>
        private static bool TryParseTimeSpan(string timeSpanString, out TimeSpan timeSpan)
        {
            timeSpan = TimeSpan.Zero;
            return timeSpanString.Contains(':') && TimeSpan.TryParse(timeSpanString, out timeSpan);
        }

        /// <summary>
        /// Succeeds only when the JSON reads as a list of TimeSpan values and every raw string
        /// contains a colon. For example, ["08:00","17:00"] passes, while ["8","17:00"] fails
        /// because "8" has no colon. A read that throws counts as failure.
        /// </summary>
        private static bool TryParseTimeSpanList(string timeSpansString, out List<TimeSpan> timeSpans)
        {
            try
            {
                timeSpans = JsonConvert.DeserializeObject<List<TimeSpan>>(timeSpansString);
            }
            catch (Exception)
            {
                timeSpans = null;
            }
            if (timeSpans == null)
                return false;

            // The same JSON is read a second time as strings so that the colon rule can be checked
            // on the original text.
            var timeSpansUnparsed = JsonConvert.DeserializeObject<List<string>>(timeSpansString);
            return !timeSpansUnparsed.Any(x => !x.Contains(':'));
        }
    }
}
