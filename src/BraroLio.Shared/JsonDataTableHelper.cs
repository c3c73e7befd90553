/*
 * Turns one JSON row, held as a dictionary, into an object array whose order follows a column
 * list, converting each value by the column's type. Keys absent from the row get a type default.
 * Nested data structure values become DataTables whose shape comes from the connector helper, and
 * FillChildDataTable fills their rows by calling FillDataRow again. Nesting therefore goes as deep
 * as the data structure tree does.
 */
using System.Data;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Interfaces;
using Newtonsoft.Json;

namespace BraroLio.Shared;

public class JsonDataTableHelper : IJsonDataTableHelper
{
    private readonly IBaseConnectorHelper _baseConnectorHelper;
    
    
    public JsonDataTableHelper(IBaseConnectorHelper baseConnectorHelper)
    {
        _baseConnectorHelper = baseConnectorHelper;
    }
    
    /// <summary>
    /// Slot i of the result belongs to columns[i] and is read under that column's OriginalName, not
    /// its Name.
    /// </summary>
    public object[] FillDataRow(Dictionary<string, object> row, List<Column> columns)
    {
        var dataRow = new object[columns.Count];
        for (var index = 0; index < columns.Count; index++)
        {
            var key = columns[index].OriginalName;
            if (!row.ContainsKey(key))
            {
                if (columns[index].IsList)
                {
                    dataRow[index] = ParseDefaultRowDataToColumnTypeList(columns[index]);
                    continue;
                }
                else
                {
                    dataRow[index] = ParseDefaultRowDataToColumnType(columns[index]);
                    continue;
                }
            }

            if (columns[index].IsList)
            {
                // The value is written back to JSON so that, whatever its runtime type, it can be
                // read again as a typed list.
                var json = JsonConvert.SerializeObject(row[key]);
                switch (columns[index].Type)
                {
                    case DataType.Number:
                        dataRow[index] = JsonConvert.DeserializeObject<List<double>>(json);
                        continue;
                    case DataType.Text:
                        dataRow[index] = JsonConvert.DeserializeObject<List<string>>(json);
                        continue;
                    case DataType.Boolean:
                        dataRow[index] = JsonConvert.DeserializeObject<List<bool>>(json);
                        continue;
                    case DataType.Time:
                        dataRow[index] = JsonConvert.DeserializeObject<List<TimeSpan>>(json);
                        continue;
                    case DataType.DateTime:
                        dataRow[index] = JsonConvert.DeserializeObject<List<DateTime>>(json);
                        continue;
                    // A list of child structures gives one DataTable with a row for each element.
                    case DataType.DataStructure:
                        dataRow[index] = FillChildDataTable(row[key], columns[index]);
                        continue;
                }
            }
            
            // A list column whose type the switch above does not name skips this switch as well
            // and keeps its raw value below.
            switch (columns[index].Type)
            {
                case DataType.Time:
                    // A JSON null is stored as it came, like the other scalar types below.
                    if (row[key] is null)
                        break;
                    var timeSpan = new TimeSpan(0);
                    var parsedAsTimeSpan = false;
                    if (row[key].ToString().Contains(":"))
                    {
                        parsedAsTimeSpan = TimeSpan.TryParse(row[key].ToString(), out timeSpan);
                    }
                    
                    if (!parsedAsTimeSpan)
                    {
                        timeSpan = TimeSpan.FromSeconds(Convert.ToDouble(row[key]));
                    }
                    
                    dataRow[index] = timeSpan;
                    continue;
                case DataType.DataStructure:
                    dataRow[index] = FillChildDataTable(row[key], columns[index]);
                    continue;
            }
            
            // Text, Number, Boolean, DateTime and a null Time value are stored unconverted, so
            // their runtime type is whatever the JSON reader produced.
            dataRow[index] = row[key];
        }
        
        return dataRow;
    }

    /// <summary>
    /// The child table comes from GetDefaultChildDataTable, and its rows are built with the child
    /// structure's columns.
    /// </summary>
    private DataTable FillChildDataTable(object row, Column column)
    {
        var dataTable = _baseConnectorHelper.GetDefaultChildDataTable(column);
        var columns = column.ChildDataStructure.Columns;
        // A JSON null gives the child table without rows.
        if (row is null)
            return dataTable;
        if (column.IsList)
        {
            // The value's ToString() is parsed again as JSON, so it must print as JSON text; each
            // array element becomes one row.
            var rows = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(row.ToString());
            foreach (var childRow in rows)
            {
                var dataRow = FillDataRow(childRow, columns);
                dataTable.Rows.Add(dataRow);
            }
        }
        else
        {
            var childRow = JsonConvert.DeserializeObject<Dictionary<string, object>>(row.ToString());
            // For a single child object, an error while filling or adding the row is only written
            // to the console, and the table is returned without that row; the list branch above
            // lets such errors propagate.
            try
            {
                var dataRow = FillDataRow(childRow, columns);
                dataTable.Rows.Add(dataRow);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
        }
            
            
        return dataTable;
    }

    /// <summary>
    /// Gives a one-element placeholder list for a list column missing from the row; Number uses -1,
    /// and an unnamed type gives a list holding one empty string. A DataStructure column gets a
    /// bare DataTable without the columns that FillChildDataTable would set up.
    /// </summary>
    private static object ParseDefaultRowDataToColumnTypeList(Column column)
    { 
        switch (column.Type)
        {
            case DataType.Text:
                return new List<string> { "" };
            case DataType.Boolean:
                return new List<bool> { false };
            case DataType.DateTime:
                return new List<DateTime> { new DateTime() };
            case DataType.Number:
                return new List<double> { -1 };
            case DataType.Time:
                return new List<TimeSpan> { new TimeSpan(0, 0, 0) };
            case DataType.DataStructure:
                return new DataTable();
        }

        return new List<string> { "" };
    }
    
    /// <summary>
    /// Gives the scalar placeholder for a missing key; Number is the int -1, not a double, and an
    /// unnamed type gives an empty string.
    /// </summary>
    private static object ParseDefaultRowDataToColumnType(Column column)
    { 
        switch (column.Type)
        {
            case DataType.Text:
                return "";
            case DataType.Boolean:
                return false;
            case DataType.DateTime:
                return new DateTime();
            case DataType.Number:
                return -1;
            case DataType.Time:
                return new TimeSpan(0, 0, 0);
            case DataType.DataStructure:
                return new DataTable();
        }

        return "";
    }
}
