using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Models;
using BraroLio.Shared.Models.DTOs;
using System.Data;

namespace BraroLio.Shared.Interfaces;
/// <summary>
/// Contract for evaluating expressions and filter lists against DataTable rows. The RunQuery
/// overloads return tables rather than modifying the input, per their docs. Expression parsing is
/// case sensitive.
/// </summary>
public interface IQuerier
{
    /// <summary>
    /// This method runs a query on a datatable based on a (case sensitive) expression string.
    /// The expression can contain single quoted column names that need to be bracketed when the query processed.
    /// When the expression does not refer to existing columns, we assume it's new (given) data.
    /// <para>Example: 'data.operandB' == 'TEST' will result in data.TEST == TEST</para>
    /// <para>The delivered result is a copy of the input DataTable thats columns have been</para>
    /// <para>filtered with the evaluated expression string</para>
    /// </summary>
    /// <param name="expression">query expression that is run on every row of the datatable</param>
    /// <param name="data">datatable to query</param>
    /// <returns>a copy of the input DataTable that has a newly hydrated column named 'result' filled with query results</returns>
    DataTable RunQuery(string expression, DataTable data);

    /// <summary>
    /// This method runs a query on a datatable based on a list of filter rows.
    /// </summary>
    /// <param name="data">datatable to query</param>
    /// <param name="filterRows">filters that are applied to the datatable</param>
    /// <param name="dataTable">the data table definition holding the columns</param>
    /// <param name="mapCustomColumn">optional mapping for custom columns</param>
    DataTable RunQuery(DataTable data, List<FilterRow> filterRows, ConnectDataTable dataTable, Func<string, List<IColumn>, List<Database.Aggregation.AggregationColumn>, Column> mapCustomColumn = null);

    /// <summary>
    /// This method runs a query on a datatable based on a list of query parameters.
    /// </summary>
    /// <param name="data">datatable to query</param>
    /// <param name="queryParameters">query parameters that are applied to the datatable</param>
    /// <param name="columns">relevant columns</param>
    /// <param name="mapCustomColumn">optional mapping for custom columns</param>
    DataTable RunQuery(DataTable data, List<QueryParameterDTO> queryParameters, List<Database.Models.Column> columns, Func<string, List<IColumn>, List<Database.Aggregation.AggregationColumn>, Column> mapCustomColumn = null);

    /// <summary>
    /// This method parses a query expression on an existing datatable observing the column names of this datatable.
    /// <para>If a column name is contained in the expression we parse the cell value in that column to the query expression.</para>
    /// <para>If no column name is found inside the expression we assume its new data that is parsed to the query expression</para>
    /// <para>Example: 'data.operandB' == 'TEST' will result in data.TEST == TEST</para>
    /// </summary>
    /// <param name="expression">query expression that is parsed with cell values or new data</param>
    /// <param name="data">datatable to query</param>
    /// <returns>parsed query expression</returns>
    string ParseExpressionString(string expression, DataTable data);

    /// <summary>
    /// This method checks if a given list of filter rows match a full row within a datatable
    /// <para>Example: 'data.operandB' == 'TEST' wbhere column data.operandB has value 'TEST' will result in TRUE</para>
    /// </summary>
    /// <param name="getColumnValue">func that takes a column name and returns a value of that column</param>
    /// <param name="filterRows">filters that are checked against a row</param>
    /// <param name="columns">the formerly retrieved columns</param>
    /// <returns></returns>
    bool CheckFilterOnRow(Func<string, object> getColumnValue, List<FilterRow> filterRows, Dictionary<string, IColumn> columns);

    /// <summary>
    /// This method gets the columns with the given names from a data table.
    /// </summary>
    /// <param name="columnNames">names of the relevant columns</param>
    /// <param name="dataTable">the data table holding the columns</param>
    /// <param name="mapCustomColumn">optional mapping for custom columns</param>
    /// <returns></returns>
    Dictionary<string, IColumn> GetColumnsFromTable(List<string> columnNames, ConnectDataTable dataTable, Func<string, List<IColumn>, List<Database.Aggregation.AggregationColumn>, Column> mapCustomColumn = null);
}
