/*
 * Serves mock table data from JSON rows kept in a data structure's "mockData" property, turning
 * each cell into a typed value, a random value or the result of a "{RANDOM(...)}" or
 * "{COUNTER(...)}" expression. GetData parses each JSON object, looks up the same primary key in
 * the previous call's snapshot in _prevData, and passes that old value to MockFunctions so
 * counters advance and random values drift between calls. After building the table it replaces the
 * snapshot, then filters and pages a separate result. TryGetPrimaryKey and TryParseValue convert
 * raw strings by column type, and ExecuteFunction maps a function name to its MockFunctions
 * generator.
 */
using System.Data;
using System.Text.RegularExpressions;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models.DTOs;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Connectors.Mock;

public partial class MockConnector : BaseConnector
{
    /// <summary>
    ///     DataSet to save created datasets for future reference/faster filling
    /// </summary>
    private readonly DataSet _prevData;

    /// <summary>
    /// Group 1 is the function name and group 3 the text inside the parentheses; one optional space
    /// may sit between them. Parameters may hold only word characters, whitespace, commas, colons
    /// and hyphens, so "{COUNTER(0, 10, 2)}" gives name COUNTER and parameters "0", "10", "2".
    /// </summary>
    [GeneratedRegex(@"{(\w+)\s?(\(([\w\s,:-]+)\))?}")]
    private static partial Regex FunctionRegex();

    public MockConnector(ConnectorDTO connector, ILogger<BaseConnector> logger, IMemoryCache cache,
        IBaseConnectorHelper baseConnectorHelper) : base(connector, logger, cache, baseConnectorHelper)
    {
        // The snapshot holds one table per data structure, removed and re-added on every GetData
        // call, and lives as long as this connector instance.
        _prevData = new DataSet($"{Id}");
    }

    public override void Close()
    {
        Logger.LogInformation("{ConnectorType} {ConnectorId} - Stopped", ConnectorData.Type, Id);
    }

    protected override Task<ConnectResult> Connect(Dictionary<string, object> properties)
    {
        Logger.LogInformation("{ConnectorType} {ConnectorId} - Started", ConnectorData.Type, Id);
        // No connection is made, so connecting always reports success.
        return Task.FromResult(new ConnectResult
        {
            Connected = true
        });
    }

    /// <summary>
    /// Without a "mockData" property the default table is returned empty; queryTotal is counted
    /// after filtering and before paging.
    /// </summary>
    public override Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure,
        List<QueryParameterDTO>? queryParameters = null, int? pageIndex = null,
        int? pageAmount = null, List<string>? orderBy = null)
    {
        var random = new Random();

        var data = BaseConnectorHelper.GetDefaultTable(connectorDataStructure);
        var dataStructure = connectorDataStructure.DataStructure;

        if (connectorDataStructure.Properties.TryGetValue("mockData", out var mockDataObject))
        {
            JArray mockData = null;

            // A string is parsed as a JSON array; a parse error is swallowed so it falls through
            // to the failure result below.
            if (mockDataObject is string mockDataString && !mockDataString.IsNullOrEmpty())
            {
                try
                {
                    mockData = JArray.Parse(mockDataString);
                }
                catch (JsonReaderException)
                {
                }
            }
            else if (mockDataObject is JArray mockDataArray)
                mockData = mockDataArray;

            if (mockData == null)
                return Task.FromResult(new GetDataResult
                {
                    Data = null,
                    RawData = "",
                    ResultCode = GetDataResultCode.Failure,
                    ErrorMessage = "Mock data is not valid JSON"
                });

            // Only JSON objects are read; other array elements are skipped.
            foreach (var row in mockData.Children<JObject>())
            {
                // Rows whose primary key is missing or does not parse for its column type are
                // dropped before any cell is built.
                if (!TryGetPrimaryKey(row, dataStructure.Columns, out var primaryKey)) continue;

                // The previous call's row with the same key supplies old values; it is null on the
                // first call or for a new key.
                var prevRow = _prevData.Tables[connectorDataStructure.Id.ToString()]?.Rows.Find(primaryKey);

                var rowWasInvalid = false;
                var newRow = new object[dataStructure.Columns.Count];

                for (var i = 0; i < dataStructure.Columns.Count; i++)
                {
                    // Cells are read from the JSON by OriginalName but from the snapshot by Key.
                    var oldValue = prevRow?[dataStructure.Columns[i].Key];

                    var rowValue = row.Property(dataStructure.Columns[i].OriginalName);

                    var rowValueIsNullOrEmpty = (rowValue == null || rowValue.Value.ToString().IsNullOrEmpty());

                    var rowIsFunction = false;
                    string? function = null;
                    ICollection<string>? functionParameters = null;
                    
                    // Only values starting with '{' are tested as function expressions; one that
                    // starts with '{' but fails the regex is parsed as a plain value.
                    if (!rowValueIsNullOrEmpty && rowValue!.Value.ToString().StartsWith('{'))
                    {
                        var functionStructure = FunctionRegex().Match(rowValue.Value.ToString());
                        if (functionStructure.Success)
                        {
                            rowIsFunction = true;
                            function = functionStructure.Groups[1].Value;
                            var rowParameters = (functionStructure.Groups.Count > 3 &&
                                                 !string.IsNullOrEmpty(functionStructure.Groups[3].Value))
                                ? functionStructure.Groups[3].Value
                                : null;

                            functionParameters = rowParameters?.Split(',').Select(x => x.Trim()).ToList();
                        }
                    }

                    // If the value in this cell is not available, but it needs to be unique, continue to the next row
                    if ((rowValueIsNullOrEmpty || rowIsFunction) && dataStructure.Columns[i].PrimaryKey)
                    {
                        rowWasInvalid = true;
                        break;
                    }

                    if (dataStructure.Columns[i].IsList)
                    {
                        switch (dataStructure.Columns[i].Type)
                        {
                            case DataType.Number:
                                //use default value if rowValue is null 
                                if (rowValueIsNullOrEmpty)
                                {
                                    // Random.Next excludes its upper bound, so the default list
                                    // holds one whole number from 0 to 99.
                                    newRow[i] = new List<double> { random.Next(0, 100) };
                                    break;
                                }

                                // Entries that are not numbers are dropped rather than failing the
                                // row, so "1,x,3" gives [1, 3].
                                var decimalList = rowValue.Value.ToString().Split(',').ToList();

                                if (decimalList.Count != 0)
                                {
                                    var numbers = new List<double>();
                                    foreach (var item in decimalList)
                                    {
                                        if (double.TryParse(item, out var dResult))
                                        {
                                            numbers.Add(dResult);
                                        }
                                    }

                                    newRow[i] = numbers;
                                }
                                else
                                {
                                    newRow[i] = new List<double>();
                                }

                                break;
                            case DataType.Text:

                                newRow[i] = rowValueIsNullOrEmpty
                                    ? new List<string>()
                                    : rowValue.Value.ToString().Split(',').ToList();
                                break;
                            case DataType.Boolean:
                                //use default value if rowValue is null
                                if (rowValueIsNullOrEmpty)
                                {
                                    newRow[i] = new List<bool>() { random.Next(0, 2) == 1 };
                                    break;
                                }

                                // The whole cell is parsed as a single boolean, so a
                                // comma-separated value such as "true,false" fails and marks the
                                // row invalid.
                                if (bool.TryParse(rowValue.Value.ToString(), out var boolResult))
                                {
                                    newRow[i] = new List<bool>() { boolResult };
                                }
                                else
                                {
                                    rowWasInvalid = true;
                                    // This continue leaves the switch and moves to the next
                                    // column; the row is still dropped at the end because
                                    // rowWasInvalid stays set.
                                    continue;
                                }

                                break;
                            case DataType.Time:
                                //use default value if rowValue is null
                                if (rowValueIsNullOrEmpty)
                                {
                                    newRow[i] = new List<TimeSpan>() { TimeSpan.FromSeconds(random.Next(100, 200)) };
                                    break;
                                }

                                if (TimeSpan.TryParse(rowValue.Value.ToString(), out var ts))
                                {
                                    newRow[i] = new List<TimeSpan>() { ts };
                                }
                                else
                                {
                                    rowWasInvalid = true;
                                    continue;
                                }


                                break;
                            case DataType.DateTime:

                                if (rowValueIsNullOrEmpty)
                                {
                                    newRow[i] = new List<DateTime>()
                                        { DateTime.UtcNow.Subtract(TimeSpan.FromSeconds(random.Next(100, 200))) };
                                    break;
                                }

                                if (DateTime.TryParse(rowValue.Value.ToString(), out var dt))
                                {
                                    newRow[i] = new List<DateTime>() { dt };
                                }
                                else
                                {
                                    rowWasInvalid = true;
                                    continue;
                                }

                                break;
                            case DataType.Json:
                            default:
                                // Json lists, and any other type, leave the cell null.
                                break;
                        }

                        // List cells never reach the function and random handling below.
                        continue;
                    }

                    if (rowIsFunction)
                    {
                        newRow[i] = ExecuteFunction(function!, dataStructure.Columns[i].Type, functionParameters,
                            oldValue);
                        continue;
                    }

                    if (rowValueIsNullOrEmpty)
                    {
                        // An empty scalar cell acts like "{RANDOM}" with no parameters, so it also
                        // walks from the previous value.
                        newRow[i] = MockFunctions.RandomFunction(dataStructure.Columns[i].Type, null, 
                            oldValue);
                        continue;
                    }

                    // TryParseValue writes straight into the row array; on failure that cell is
                    // null but the whole row is discarded.
                    if (!TryParseValue(dataStructure.Columns[i].Type, rowValue!.Value.ToString(), out newRow[i]))
                        rowWasInvalid = true;
                }

                if (!rowWasInvalid)
                {
                    data.Rows.Add(newRow);
                }
            }
        }

        //apply _prevData management
        if (_prevData.Tables.Contains(connectorDataStructure.Id + ""))
        {
            _prevData.Tables.Remove(connectorDataStructure.Id + "");
        }

        // The snapshot is a copy taken before filtering and paging, so every row keeps its latest
        // value for the next call, whatever the query asked for.
        _prevData.Tables.Add(data.Copy());
        if(queryParameters != null)
            data = BaseConnectorHelper.FilterData(data, connectorDataStructure.DataStructure.Columns, queryParameters);

        var queryTotal = data.Rows.Count;

        data = BaseConnectorHelper.ApplyPaging(data, pageIndex, pageAmount);

        return Task.FromResult(new GetDataResult(GetDataResultCode.Success, data,
            JsonConvert.SerializeObject(data), queryTotal));
    }

    /// <summary>
    ///     Checks if the row has all the primary keys, that are required to get correct data.
    ///     If it has all the primary keys, try to convert them to the object's type.
    /// </summary>
    private static bool TryGetPrimaryKey(JObject row, ICollection<Column> columns, out object?[] primaryKey)
    {
        // With no key columns the key is an empty array and the method returns true.
        var primaryColumns = columns.Where(x => x.PrimaryKey).ToArray();

        primaryKey = new object[primaryColumns.Length];

        for (var i = 0; i < primaryColumns.Length; i++)
        {
            var jsonValue = row.Property(primaryColumns[i].OriginalName);
            if (jsonValue == null) return false;

            // Key values use the same typed parsing as ordinary cells, so the array matches the
            // types stored in the snapshot rows.
            if (!TryParseValue(primaryColumns[i].Type, jsonValue.Value.ToString(), out primaryKey[i]))
                return false;
        }

        return true;
    }

    private static object? ExecuteFunction(string function, DataType dataType,
        ICollection<string>? functionParameters = null, object? oldValue = null)
    {
        // Names are compared trimmed and upper-cased, so "{random}" and "{ Random }" both match;
        // an unknown name yields a null cell.
        switch (function.Trim().ToUpper())
        {
            case MockFunctions.Random:
                return MockFunctions.RandomFunction(dataType, functionParameters, oldValue);

            case MockFunctions.Counter:
                return MockFunctions.CounterFunction(dataType, functionParameters, oldValue);

            default:
                return null;
        }
    }

    /// <summary>
    /// Returns false only when a Number, Boolean, Time or DateTime string fails to parse; Json and
    /// unknown types succeed with a null value, and Text is kept as is.
    /// </summary>
    private static bool TryParseValue(DataType dataType, string value, out object? parsedValue)
    {
        parsedValue = null;
        switch (dataType)
        {
            case DataType.Number:
                if (!double.TryParse(value, out var resultDouble)) return false;

                parsedValue = resultDouble;
                break;
            case DataType.Text:
                parsedValue = value;
                break;
            case DataType.Boolean:
                if (!bool.TryParse(value, out var boolResult)) return false;

                parsedValue = boolResult;
                break;
            case DataType.Time:
                if (!TimeSpan.TryParse(value, out var tsResult)) return false;

                parsedValue = tsResult;
                break;
            case DataType.DateTime:
                if (!DateTime.TryParse(value, out var dtResult)) return false;

                parsedValue = dtResult;
                break;
            case DataType.Json:
            default:
                return true;
        }

        return true;
    }
}

public static class RandomExtensions
{
    public static double NextDouble(this Random random, double minValue, double maxValue)
    {
        // Scales the [0, 1) result into [minValue, maxValue); for 10 and 20, a draw of 0.25 gives
        // 12.5.
        return random.NextDouble() * (maxValue - minValue) + minValue;
    }

    public static decimal NextDecimal(this Random random, decimal minValue, decimal maxValue)
    {
        // The draw comes from a double, so the result has only double precision before it is
        // converted to decimal.
        return (decimal)random.NextDouble() * (maxValue - minValue) + minValue;
    }
}
