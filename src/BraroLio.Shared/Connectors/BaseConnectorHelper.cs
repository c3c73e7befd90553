/*
 * Builds the empty DataTables that connectors fill from a structure's columns, then filters them
 * through the querier and cuts pages from them. GetDefaultTable and GetDefaultChildDataTable share
 * CreateTable, which maps each column type to a CLR type and sets the primary key. FilterData and
 * ApplyPaging act on the filled tables afterwards.
 */
using System.Data;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models.DTOs;

namespace BraroLio.Shared.Connectors;

/// <summary>
/// Builds the tables that connectors fill, and filters and pages them.
/// </summary>
public class BaseConnectorHelper : IBaseConnectorHelper
{
    private readonly IQuerier _querier;

    public BaseConnectorHelper(IQuerier querier)
    {
        _querier = querier;
    }

    /// <summary>
    /// One column per structure column, in their order, named by the column key; the table is
    /// named by the connector data structure id and keyed by its primary-key columns.
    /// </summary>
    public DataTable GetDefaultTable(ConnectorDataStructureDTO connectorDataStructure)
    {
        var dataTable = CreateTable(connectorDataStructure.DataStructure.Columns);
        dataTable.TableName = connectorDataStructure.Id.ToString();
        return dataTable;
    }

    public DataTable GetDefaultChildDataTable(Column column)
    {
        // A column without a child structure gives a table with no columns; the table is named by
        // the child structure id, or by the column key when that id is null.
        var dataTable = CreateTable(column.ChildDataStructure?.Columns ?? new List<Column>());
        dataTable.TableName = column.ChildDataStructureId?.ToString() ?? column.Key;
        return dataTable;
    }

    public DataTable FilterData(DataTable dataTable, List<Column> columns, List<QueryParameterDTO> queryParameters)
    {
        return _querier.RunQuery(dataTable, queryParameters, columns);
    }

    public DataTable ApplyPaging(DataTable dataTable, int? pageIndex = null, int? pageAmount = null)
    {
        // Paging needs both values; when either is missing, the same table instance comes back
        // unpaged.
        if (pageIndex == null || pageAmount == null)
            return dataTable;

        var page = dataTable.Clone();
        // Clone copies only the schema, so the rows of the page are imported; e.g. pageIndex 2
        // with pageAmount 10 skips 20 rows and takes rows 21 to 30.
        foreach (var row in dataTable.Rows.Cast<DataRow>().Skip(pageIndex.Value * pageAmount.Value).Take(pageAmount.Value))
            page.ImportRow(row);
        return page;
    }

    private static DataTable CreateTable(List<Column> columns)
    {
        var dataTable = new DataTable();
        foreach (var column in columns)
            dataTable.Columns.Add(column.Key, GetColumnType(column));

        // The key is set after every column is added because it looks the columns up by key.
        dataTable.PrimaryKey = columns.Where(x => x.PrimaryKey).Select(x => dataTable.Columns[x.Key]).ToArray();
        return dataTable;
    }

    private static Type GetColumnType(Column column)
    {
        // Any type not listed, Text among them, becomes string.
        Type type = column.Type switch
        {
            DataType.Number => typeof(double),
            DataType.Boolean => typeof(bool),
            DataType.Time => typeof(TimeSpan),
            DataType.DateTime => typeof(DateTime),
            DataType.DataStructure => typeof(DataTable),
            _ => typeof(string)
        };

        // A list column holds a List of its element type, e.g. a Number list is List<double>;
        // structure columns stay DataTable even when flagged as lists.
        if (column.IsList && type != typeof(DataTable))
            return typeof(List<>).MakeGenericType(type);
        return type;
    }
}
