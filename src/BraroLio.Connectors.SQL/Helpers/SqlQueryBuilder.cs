#nullable enable

using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Models.DTOs;
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;
using Npgsql;
using NpgsqlTypes;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using DataType = BraroLio.Shared.Database.Models.DataType;
using NpgsqlParameter = Npgsql.NpgsqlParameter;

namespace BraroLio.Connectors.SQL.Helpers;

/// <summary>
/// Class that provides methods for building SQL queries using ADO.net.
/// </summary>
public class SqlQueryBuilder : IDisposable
{
    private readonly SqlDatabaseType _databaseType;
    private readonly DbCommandBuilder _commandBuilder;
    private readonly string _schemaWithSeparator;
    private readonly Dictionary<string, object> _parameters;

    /// <summary>
    /// Constructor method
    /// </summary>
    /// <param name="databaseType">database type. SqlServer, MySql etc.</param>
    /// <param name="schema"></param>
    public SqlQueryBuilder(SqlDatabaseType databaseType, string? schema = null)
    {
        _databaseType = databaseType;
        _commandBuilder = CreateDbCommandBuilder(databaseType);
        _parameters = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(schema))
        {
            string schemaWithQuotes = _commandBuilder.QuoteIdentifier(schema);
            _schemaWithSeparator = schemaWithQuotes + _commandBuilder.SchemaSeparator; // schema.
        }
        else
        {
            _schemaWithSeparator = string.Empty;
        }
    }

    /// <summary>
    /// Method that creates DbCommand builder with correct type
    /// </summary>
    /// <param name="databaseType"></param>
    /// <returns></returns>
    private static DbCommandBuilder CreateDbCommandBuilder(SqlDatabaseType databaseType)
    {
        DbCommandBuilder builder;
        switch (databaseType)
        {
            case SqlDatabaseType.MySql:
                builder = new MySqlCommandBuilder();
                break;
            case SqlDatabaseType.PostgreSql:
                builder = new NpgsqlCommandBuilder();
                break;
            case SqlDatabaseType.Oracle:
                builder = new OracleCommandBuilder();
                break;
            case SqlDatabaseType.Informix:
                builder = new OdbcCommandBuilder()
                {
                    QuotePrefix = "\"",
                    QuoteSuffix = "\"",
                    SchemaSeparator = "."
                };
                break;
            default:
                builder = new SqlCommandBuilder();
                break;
        }
        // Specify the character used to quote the column names and character used for table and column separator, a 
        // period on most databases.
        return builder;
    }

    /// <summary>
    /// Creates an IDBCommand object out of sql string and parameters.
    /// </summary>
    /// <param name="sqlString">SQL string.</param>
    /// <param name="parameters">Parameters that are used in the SQL string.</param>
    /// <returns></returns>
    public DbCommand CreateDbCommand(string sqlString, Dictionary<string, object> parameters)
    {
        DbCommand command;
        switch (_databaseType)
        {
            case SqlDatabaseType.MySql:
                command = new MySqlCommand(sqlString);
                foreach (KeyValuePair<string, object> param in parameters)
                {
                    // MySQL, Oracle, ODBC and SQL Server parameters are bound with the value
                    // exactly as given, and the provider infers their types.
                    command.Parameters.Add(new MySqlParameter(param.Key, param.Value));
                }

                break;
            case SqlDatabaseType.PostgreSql:
                command = new NpgsqlCommand(sqlString);
                foreach (KeyValuePair<string, object> param in parameters)
                {
                    // Null values go to Npgsql as DBNull.Value.
                    object value = param.Value ?? DBNull.Value;
                    
                    // Create the parameter first
                    NpgsqlParameter parameter = new NpgsqlParameter(param.Key, value);

                    // Then check the type of the value
                    if (value is IDictionary dict)
                    {
                        parameter.NpgsqlDbType = NpgsqlDbType.Jsonb;
                        parameter.Value = JsonSerializer.Serialize(dict);
                    }
                    else if (value is IEnumerable enumerable and not string and not byte[] and not IDictionary)
                    {
                        // Handle arrays and other collections
                        Type? itemType = value.GetType().IsArray
                            ? value.GetType().GetElementType()
                            : value.GetType().GetGenericArguments().FirstOrDefault();

                        if (itemType == typeof(string))
                        {
                            parameter.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Text;
                            parameter.Value = ((IEnumerable<string>)value).ToArray();
                        }
                        else if (itemType == typeof(int))
                        {
                            parameter.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Integer;
                            parameter.Value = ((IEnumerable<int>)value).ToArray();
                        }
                        else if (itemType == typeof(long))
                        {
                            parameter.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Bigint;
                            parameter.Value = ((IEnumerable<long>)value).ToArray();
                        }
                        else if (itemType == typeof(double))
                        {
                            parameter.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Double;
                            parameter.Value = ((IEnumerable<double>)value).ToArray();
                        }
                        else if (itemType == typeof(bool))
                        {
                            parameter.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Boolean;
                            parameter.Value = ((IEnumerable<bool>)value).ToArray();
                        }
                        else if (itemType == typeof(TimeSpan))
                        {
                            parameter.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Time;
                            parameter.Value = ((IEnumerable<TimeSpan>)value).ToArray();
                        }
                        else if (itemType == typeof(DateTime))
                        {
                            parameter.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Timestamp;
                            parameter.Value = ((IEnumerable<DateTime>)value).ToArray();
                        }
                        else
                        {
                            // For other types, just use object array
                            parameter.Value = enumerable.Cast<object>().ToArray();
                        }
                    }
                    
                    command.Parameters.Add(parameter);
                }

                break;
            case SqlDatabaseType.Oracle:
                command = new OracleCommand(sqlString);
                foreach (KeyValuePair<string, object> param in parameters)
                {
                    command.Parameters.Add(new OracleParameter(param.Key, param.Value));
                }

                break;
            case SqlDatabaseType.Informix:
                command = new OdbcCommand(sqlString);
                foreach (KeyValuePair<string, object> param in parameters)
                {
                    command.Parameters.Add(new OdbcParameter(param.Key, param.Value));
                }

                break;
            default:
                command = new SqlCommand(sqlString);
                foreach (KeyValuePair<string, object> param in parameters)
                {
                    command.Parameters.Add(new SqlParameter(param.Key, param.Value));
                }

                break;
        }

        return command;
    }

    /// <summary>
    /// Method that adds parameter to the _parameters list and returns the parameter placeholder
    /// depending on the database.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="dataType"></param>
    /// <returns></returns>
    private string AddParameter(string value, DataType dataType)
    {
        // The value starts as the raw string and is replaced only when it parses as the column's
        // type. Text, unknown types and unparsable input such as "abc" for a Number column are
        // bound as strings.
        object param = value;
        switch (dataType)
        {
            case DataType.Number:
                // Parsing uses the current culture, so "1,5" and "1.5" may give different results
                // depending on the host.
                if (double.TryParse(value, out double doubleValue))
                {
                    param = doubleValue;
                }

                break;
            case DataType.DateTime:
                if (DateTime.TryParse(value, out DateTime dateTimeValue))
                {
                    param = dateTimeValue;
                }

                break;
            case DataType.Time:
                if (TimeSpan.TryParse(value, out TimeSpan timeSpanValue))
                {
                    param = timeSpanValue;
                }

                break;
            case DataType.Boolean:
                if (bool.TryParse(value, out bool booleanValue))
                {
                    param = booleanValue;
                }

                break;
        }

        // Keys come from the current count plus one, so they run @param1, @param2 and so on.
        // Because the list is only ever appended to between clears, no key repeats.
        string paramKey = $"@param{_parameters.Count + 1}";
        _parameters.Add(paramKey, param);
        // For SQL Server and PostgreSQL the named key is put in the SQL. Every other provider gets
        // a bare "?", so the values bind by position. The order of AddParameter calls must then
        // match the order the placeholders appear in the text. For example, a BETWEEN filter
        // followed by a primary key match adds @param1, @param2 and @param3 in that same
        // left-to-right order.
        return _databaseType switch
        {
            SqlDatabaseType.PostgreSql => paramKey,
            SqlDatabaseType.SqlServer => paramKey,
            _ => "?", // MySql, SQLite, Oracle, Informix
        };
    }

    /// <summary>
    /// Method that creates GetData SQL query 
    /// </summary>
    /// <param name="connectorDataStructure"></param>
    /// <param name="tableName"></param>
    /// <param name="queryParameters">query parameters</param>
    /// <param name="pageIndex"></param>
    /// <param name="pageAmount"></param>
    /// <param name="orderBy"></param>
    /// <returns></returns>
    public DbCommand CreateGetDataSqlQuery(ConnectorDataStructureDTO connectorDataStructure, 
                                            string tableName, 
                                            out Dictionary<string, Column> columnOrder,
                                            List<Column> dataStructureColumns,
                                            List<QueryParameterDTO>? queryParameters = null, 
                                            int? pageIndex = null, 
                                            int? pageAmount = null,
                                            List<string>? orderBy = null)
    {
        // Every public query method clears the shared parameter list first, because parameter
        // names and positional order are counted from it. One instance therefore builds one
        // command at a time, and a second call starts numbering again from @param1.
        _parameters.Clear();
        string tableNameQuoted = _commandBuilder.QuoteIdentifier(tableName);

        StringBuilder sqlString = CreateGetDataSelectQuery(connectorDataStructure, 
                                                            tableNameQuoted, 
                                                            out columnOrder,
                                                            dataStructureColumns,
                                                            out string joinStatement);
        // For Informix, no filter or paging clause is added; only the ORDER BY is appended.
        if (_databaseType != SqlDatabaseType.Informix)
        {
            if (pageIndex.HasValue && pageAmount.HasValue)
            {
                // Paging wraps the filter inside a primary-key IN subquery, so the outer statement
                // gets no separate WHERE.
                sqlString.Append(CreatePagingAndWhereStatement(connectorDataStructure.DataStructure,
                                                                tableNameQuoted,
                                                                queryParameters,
                                                                joinStatement,
                                                                pageIndex.Value,
                                                                pageAmount.Value));
            }
            else if (queryParameters is {Count: > 0})
            {
                sqlString.Append(CreateWhereStatement(connectorDataStructure.DataStructure, tableNameQuoted, queryParameters));
            }

        }

        // Ordering is on the root table's primary keys, so pages stay stable across calls. It adds
        // nothing when the root has no primary key.
        sqlString.Append(CreateOrderByStatement(connectorDataStructure.DataStructure, tableNameQuoted));

        return CreateDbCommand(sqlString.ToString(), _parameters);
    }

    /// <summary>
    /// Method that creates GetData SQL query 
    /// </summary>
    /// <param name="connectorDataStructure"></param>
    /// <param name="tableName"></param>
    /// <param name="columnOrder">Outputs column order list</param>
    /// <param name="dataStructureColumns">A list of dataStructure columns. Outputs the list of columns parsed from queryParameters.ColumnId</param>
    /// <param name="primaryKeys"></param>
    /// <returns></returns>
    public DbCommand CreateGetDataForDeleteSqlQuery(ConnectorDataStructureDTO connectorDataStructure,
                                                    string tableName,
                                                    out Dictionary<string, Column> columnOrder,
                                                    List<Column> dataStructureColumns,
                                                    IEnumerable<Dictionary<string, object>> primaryKeys)
    {
        _parameters.Clear();
        string tableNameQuoted = _commandBuilder.QuoteIdentifier(tableName);

        StringBuilder sqlString = CreateGetDataSelectQuery(connectorDataStructure,
                                                            tableNameQuoted, 
                                                            out columnOrder,
                                                            dataStructureColumns,
                                                            out string joinStatement);

        // create a list of primary keys
        List<Dictionary<Column, object>> primaryKeyData = primaryKeys.Select(x
                => x.Select(y => new KeyValuePair<Column, object>(
                        GetColumnFromString(y.Key, connectorDataStructure.DataStructure, out string _, 
                                            out DataStructure? _), y.Value))
                    .Where(y => y.Key != null!).ToDictionary(y => y.Key, y => y.Value))
            .ToList();

        // The key condition is written against the root table only.
        string primaryKeyWhereStatement = CreatePrimaryKeyWhereStatement(tableNameQuoted, primaryKeyData);
        sqlString.Append(primaryKeyWhereStatement);

        return CreateDbCommand(sqlString.ToString(), _parameters);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="connectorDataStructure"></param>
    /// <param name="tableName"></param>
    /// <param name="queryParameters"></param>
    /// <returns></returns>
    public DbCommand CreateCountSqlQuery(ConnectorDataStructureDTO connectorDataStructure,
                                            string tableName,
                                            IEnumerable<QueryParameterDTO>? queryParameters)
    {
        _parameters.Clear();
        string tableNameQuoted = _commandBuilder.QuoteIdentifier(tableName);

        // Get distinct primary keys
        string primaryKeys = CreatePrimaryKeyColumns(connectorDataStructure.DataStructure, tableNameQuoted);
        if (!string.IsNullOrEmpty(primaryKeys))
        {
            // The last ", " is cut off. The empty check keeps Remove from being called with a
            // negative length.
            primaryKeys = "DISTINCT " + primaryKeys.Remove(primaryKeys.Length - 2); // remove ", "
        }
        else
        {
            // Without primary keys each joined row is a row of its own in GetData, so all are
            // counted.
            primaryKeys = $"{_schemaWithSeparator}{tableNameQuoted}.*";
        }

        string joinStatement = CreateJoinStatement(connectorDataStructure.DataStructure, tableNameQuoted);
        string whereStatement = "";
        if (queryParameters != null)
        {
            whereStatement = CreateWhereStatement(connectorDataStructure.DataStructure, tableNameQuoted, queryParameters);
        }
        string selectQuery = $"SELECT {primaryKeys} FROM {_schemaWithSeparator}{tableNameQuoted}{joinStatement}{whereStatement}";
        // The alias "A" is given because a derived table in FROM needs a name on providers such as
        // MySQL and PostgreSQL.
        string sqlString = "SELECT COUNT(*) FROM (" + selectQuery + ") as A";
        
        return CreateDbCommand(sqlString, _parameters);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="connectorDataStructure"></param>
    /// <param name="columnId"></param>
    /// <param name="primaryKeys"></param>
    /// <returns></returns>
    public DbCommand? CreateFileSqlQuery(ConnectorDataStructureDTO connectorDataStructure, 
                                        string columnId, 
                                        IEnumerable<Dictionary<string, object>> primaryKeys)
    {
        _parameters.Clear();
        // This throws KeyNotFoundException when the structure's properties have no "table" entry.
        string? parentTableName = connectorDataStructure.Properties["table"].ToString();
        // parentDataStructure is set only when columnId has at least one dot. A plain key like
        // "file" is a column of the root table, whose structure is then used.
        Column? column = GetColumnFromString(columnId, connectorDataStructure.DataStructure, 
                                                            out string tableNameFromColumn, 
                                                            out DataStructure? parentDataStructure);
        parentDataStructure ??= connectorDataStructure.DataStructure;
        // override the parent table name with the found table name, e.g. superTableName.ChildDataStructureColumn
        if (!string.IsNullOrEmpty(tableNameFromColumn))
        {
            parentTableName = tableNameFromColumn;
        }

        if (parentTableName == null || parentDataStructure == null || column == null)
        {
            return null;
        }

        StringBuilder sqlString = new StringBuilder();

        string parentTableNameQuoted = _commandBuilder.QuoteIdentifier(parentTableName);
        string contentColumn = _commandBuilder.QuoteIdentifier(column.FileContentColumn);
        string originalNameColumn = _commandBuilder.QuoteIdentifier(column.OriginalName);
        // The file column's content column and original-name column are read from the table that
        // owns the column.
        sqlString.Append($"SELECT {_schemaWithSeparator}{parentTableNameQuoted}.{contentColumn}, {_schemaWithSeparator}{parentTableNameQuoted}.{originalNameColumn} FROM {_schemaWithSeparator}{parentTableNameQuoted}");

        // create a list of primary keys
        List<Dictionary<Column, object>> primaryKeyData = primaryKeys.Select(x
                => x.Select(y => new KeyValuePair<Column, object>(
                        GetColumnFromString(y.Key, parentDataStructure, out string _,
                            out DataStructure? _), y.Value))
                    .Where(y => y.Key != null!).ToDictionary(y => y.Key, y => y.Value))
            .ToList();

        string primaryKeyWhereStatement = CreatePrimaryKeyWhereStatement(parentTableNameQuoted, primaryKeyData);
        sqlString.Append(primaryKeyWhereStatement);

        return CreateDbCommand(sqlString.ToString(), _parameters);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="tableName"></param>
    /// <param name="primaryKeyList"></param>
    /// <returns></returns>
    public DbCommand CreateDeleteSqlQuery(string tableName, Dictionary<Column, object> primaryKeyList)
    {
        _parameters.Clear();

        StringBuilder sqlString = new StringBuilder();
        
        string tableNameQuoted = _commandBuilder.QuoteIdentifier(tableName);
        sqlString.Append($"DELETE FROM {_schemaWithSeparator}{tableNameQuoted}");

        // A single key dictionary is wrapped as one row, so exactly one key condition is built. An
        // empty dictionary builds no WHERE.
        List<Dictionary<Column, object>> primaryKeyData = new List<Dictionary<Column, object>>() { primaryKeyList };
        string primaryKeyWhereStatement = CreatePrimaryKeyWhereStatement(tableNameQuoted, primaryKeyData);
        sqlString.Append(primaryKeyWhereStatement);

        return CreateDbCommand(sqlString.ToString(), _parameters);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="connectorDataStructure"></param>
    /// <param name="tableName"></param>
    /// <param name="columnOrder"></param>
    /// <param name="dataStructureColumns"></param>
    /// <param name="joinStatement"></param>
    /// <returns></returns>
    private StringBuilder CreateGetDataSelectQuery(ConnectorDataStructureDTO connectorDataStructure,
                                                    string tableName, 
                                                    out Dictionary<string, Column> columnOrder,
                                                    List<Column> dataStructureColumns,
                                                    out string joinStatement)
    {
        // Select query: SELECT {selectColumns} FROM {tableName} {joinStatement} {whereStatement}
        string selectColumns = CreateSelectStatement(connectorDataStructure.DataStructure, tableName,
                                                    out columnOrder, dataStructureColumns);
        if (selectColumns.Length > 0)
        {
            // The last ", " left by CreateSelectStatement is cut off. When the structure has no
            // plain columns, the select list stays empty.
            selectColumns = selectColumns.Remove(selectColumns.Length - 2); // remove ", "
        }
        
        StringBuilder sqlString = new StringBuilder();
        
        sqlString.Append($"SELECT {selectColumns} FROM {_schemaWithSeparator}{tableName}");

        // The join text is returned to the caller so the paging subquery can reuse exactly the
        // same joins.
        joinStatement = CreateJoinStatement(connectorDataStructure.DataStructure, tableName);
        sqlString.Append(joinStatement);
        
        return sqlString;
    }

    /// <summary>
    /// Recursive method that creates SQL 'SELECT x, y'-statement from data structure
    /// </summary>
    /// <param name="dataStructure"></param>
    /// <param name="parentTableName"></param>
    /// <param name="columnOrder">Outputs column order list</param>
    /// <param name="dataStructureColumns">A list of dataStructure columns. Outputs the list of columns parsed from queryParameters.ColumnId</param>
    /// <param name="parentKey">Parent data structure key that is used as a prefix for a child data structure columns</param>
    /// <returns></returns>
    private string CreateSelectStatement(DataStructure dataStructure, 
                                string parentTableName, 
                                out Dictionary<string, Column> columnOrder,
                                List<Column> dataStructureColumns,
                                string? parentKey = null)
    {
        // columnOrder maps a dotted path such as "parent.child.column" to its Column, in the same
        // order the columns appear in the SELECT list. Readers can map result positions back to
        // columns this way.
        columnOrder = new Dictionary<string, Column>();
        StringBuilder sqlString = new StringBuilder();

        // create a select statement
        foreach (Column column in dataStructure.Columns.Where(x => x.Type != DataType.DataStructure))
        {
            string columnNameQuoted = _commandBuilder.QuoteIdentifier(column.OriginalName);
            // Child columns are qualified with the child's table name, which matches the name used
            // in that child's LEFT JOIN.
            string tableDotColumn = _schemaWithSeparator + parentTableName + "." + columnNameQuoted;
            sqlString.Append($"{tableDotColumn}, "); // table.column
            columnOrder.Add(parentKey != null ? parentKey + "." + column.Key : column.Key, column);
        }

        // join child data structures
        foreach (Column childDataStructureColumn in dataStructure.Columns.Where(x => x.Type == DataType.DataStructure))
        {
            string childTableNameQuoted = _commandBuilder.QuoteIdentifier(childDataStructureColumn.OriginalName);
            // Child structure columns with no ChildDataStructure add nothing to the select list or
            // to dataStructureColumns.
            if (childDataStructureColumn.ChildDataStructure != null)
            {
                sqlString.Append(CreateSelectStatement(childDataStructureColumn.ChildDataStructure, childTableNameQuoted,
                                            out Dictionary<string, Column> childColumnOrder, dataStructureColumns,
                                            parentKey != null ? parentKey + "." + childDataStructureColumn.Key : childDataStructureColumn.Key));

                foreach (KeyValuePair<string, Column> childColumnOrderKvp in childColumnOrder)
                {
                    // TryAdd keeps the first column for a path, so a duplicate dotted key from a
                    // child does not throw.
                    columnOrder.TryAdd(childColumnOrderKvp.Key, childColumnOrderKvp.Value);
                }
                // The caller's list is added to as a side effect, in depth-first order, with each
                // child structure column added after its own children.
                dataStructureColumns.Add(childDataStructureColumn);
            }
        }

        return sqlString.ToString();
    }
    
    /// <summary>
    /// Method that creates SQL 'SELECT x, y'-statement columns from data structure Primary Keys
    /// </summary>
    /// <param name="dataStructure"></param>
    /// <param name="parentTableName"></param>
    /// <returns></returns>
    private string CreatePrimaryKeyColumns(DataStructure dataStructure, string parentTableName)
    {
        StringBuilder sqlString = new StringBuilder();

        // create a select statement
        foreach (Column column in dataStructure.Columns.Where(x => x.PrimaryKey))
        {
            string columnNameQuoted = _commandBuilder.QuoteIdentifier(column.OriginalName);
            string tableDotColumn = _schemaWithSeparator + parentTableName + "." + columnNameQuoted;
            sqlString.Append($"{tableDotColumn}, "); // table.column
        }

        return sqlString.ToString();
    }

    /// <summary>
    /// Recursive method that creates SQL 'LEFT JOIN table ON x = y'-statement from data structure
    /// </summary>
    /// <param name="dataStructure"></param>
    /// <param name="parentTableName"></param>
    /// <returns></returns>
    private string CreateJoinStatement(DataStructure dataStructure, string parentTableName)
    {
        StringBuilder sqlString = new StringBuilder();
        foreach (Column childDataStructureColumn in dataStructure.Columns.Where(x => x.Type == DataType.DataStructure))
        {
            // The join columns are not serialized, so a structure received as JSON names them by
            // id only: the foreign column in the child structure, the source column in this one.
            childDataStructureColumn.ChildDataStructureForeignColumn ??= childDataStructureColumn.ChildDataStructure?.Columns.FirstOrDefault(x => x.Id == childDataStructureColumn.ChildDataStructureForeignColumnId);
            childDataStructureColumn.ChildDataStructureSourceColumn ??= dataStructure.Columns.FirstOrDefault(x => x.Id == childDataStructureColumn.ChildDataStructureSourceColumnId);
            // A child is joined only when its structure and both join columns are set. Otherwise
            // its columns are still selected by CreateSelectStatement but have no matching join.
            if (childDataStructureColumn.ChildDataStructure != null && 
                childDataStructureColumn.ChildDataStructureForeignColumn != null &&
                childDataStructureColumn.ChildDataStructureSourceColumn != null)
            {
                string childTableNameQuoted = _commandBuilder.QuoteIdentifier(childDataStructureColumn.OriginalName);
                string childKeyQuoted = _commandBuilder.QuoteIdentifier(childDataStructureColumn.ChildDataStructureForeignColumn.OriginalName);
                string parentTableNameQuoted = parentTableName; // this is already quoted
                string sourceKeyQuoted = _commandBuilder.QuoteIdentifier(childDataStructureColumn.ChildDataStructureSourceColumn.OriginalName);
                // LEFT JOIN keeps parent rows that have no child rows, with the child columns as
                // NULL.
                sqlString.Append($" LEFT JOIN {_schemaWithSeparator}{childTableNameQuoted} ON {_schemaWithSeparator}{childTableNameQuoted}.{childKeyQuoted} = {_schemaWithSeparator}{parentTableNameQuoted}.{sourceKeyQuoted}");
                // The recursion passes the child's quoted name as the new parent, so grandchildren
                // join to the child table.
                sqlString.Append(CreateJoinStatement(childDataStructureColumn.ChildDataStructure, childTableNameQuoted));
            }
        }

        return sqlString.ToString();
    }

    /// <summary>
    /// Creates primary key data SQL 'WHERE ( (foo = 1 AND bar = 2) OR (foo = 3 AND bar=4) )'-statement
    /// </summary>
    /// <param name="tableName"></param>
    /// <param name="primaryKeyData"></param>
    /// <returns></returns>
    private string CreatePrimaryKeyWhereStatement(string tableName,
        IEnumerable<Dictionary<Column, object>> primaryKeyData)
    {
        // Each dictionary is one row's key. Its columns are joined with AND and the rows with OR,
        // giving WHERE ((a = @param1 AND b = @param2) OR (a = @param3 AND b = @param4)). An empty
        // row list gives an empty string, so no WHERE is added.
        StringBuilder sqlString = new StringBuilder();
        bool whereInserted = false;
        foreach (Dictionary<Column, object> primaryKeyDataRow in primaryKeyData)
        {
            if (!whereInserted)
            {
                sqlString.Append(" WHERE (");
                whereInserted = true;
            }
            else
            {
                sqlString.Append(") OR (");
            }

            bool firstParamAddedToPrimaryKey = true;
            foreach (KeyValuePair<Column, object> valuePair in primaryKeyDataRow)
            {
                if (!firstParamAddedToPrimaryKey)
                {
                    sqlString.Append(" AND ");
                }

                firstParamAddedToPrimaryKey = false;
                object primaryKeyColumnValue = valuePair.Value;
                // The key value is turned back into a string and then reparsed by the column's
                // type in AddParameter. A value whose text form fails to parse is therefore bound
                // as a string. A date keeps its fractional seconds.
                string paramName = AddParameter(primaryKeyColumnValue is DateTime dateTime ? dateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) : $"{primaryKeyColumnValue}", valuePair.Key.Type);

                string columnNameQuoted = _commandBuilder.QuoteIdentifier(valuePair.Key.OriginalName);
                sqlString.Append($"{_schemaWithSeparator}{tableName}.{columnNameQuoted} = {paramName}");
            }
        }

        if (whereInserted)
        {
            sqlString.Append(")");
        }

        return sqlString.ToString();
    }

    /// <summary>
    /// Creates SQL paging statement with SQL server flavored OFFSET FETCH
    /// Also creates a second SQL 'WHERE IN' statement that is used when join statement is required
    /// because result rows may result duplicate primary keys.
    /// </summary>
    /// <param name="dataStructure"></param>
    /// <param name="parentTableName"></param>
    /// <param name="queryParameters"></param>
    /// <param name="joinStatement">SQL join staticement</param>
    /// <param name="pageIndex"></param>
    /// <param name="pageAmount"></param>
    /// <returns></returns>
    private string CreatePagingAndWhereStatement(DataStructure dataStructure,
                                                string parentTableName,
                                                IEnumerable<QueryParameterDTO>? queryParameters,
                                                string joinStatement,
                                                int pageIndex,
                                                int pageAmount)
    {
        // Without primary keys there is nothing to page on, so the result is only filtered.
        List<Column> primaryKeys = dataStructure.Columns.Where(x => x.PrimaryKey).ToList();
        if (primaryKeys.Count == 0)
        {
            return CreateWhereStatement(dataStructure, parentTableName, queryParameters);
        }

        string primaryKeyColumns = string.Join(", ", primaryKeys
            .Select(pk => _schemaWithSeparator + parentTableName + "." + _commandBuilder.QuoteIdentifier(pk.OriginalName))); // "Foo_24b4af28-da42-4e58-b094-a4fa1c8e3f25.Foo, Foo_24b4af28-da42-4e58-b094-a4fa1c8e3f25.Bar"

        // The joins can repeat a parent row once per child row, so paging the joined rows directly
        // would split a parent across pages. Instead, distinct parent keys are paged in a subquery
        // and the outer query selects every joined row whose key is in that page. For example,
        // pageIndex 2 and pageAmount 50 return the keys ranked 101 to 150, with all their child
        // rows.
        StringBuilder sqlString = new StringBuilder();
        sqlString.Append(" WHERE (");
        sqlString.Append(primaryKeyColumns); // WHERE (Foo_24b4af28-da42-4e58-b094-a4fa1c8e3f25.Foo, Foo_24b4af28-da42-4e58-b094-a4fa1c8e3f25.Bar
        
        sqlString.Append(") IN (");
        // MySQL/MariaDB take no LIMIT in an IN subquery, but do in a derived table inside it.
        sqlString.Append(_databaseType == SqlDatabaseType.MySql ? "SELECT * FROM (SELECT DISTINCT " : "SELECT DISTINCT ");
        // Inside the subquery the key columns keep the table prefix, as a joined child table may
        // have a column of the same name.
        sqlString.Append(primaryKeyColumns); // SELECT DISTINCT Foo_24b4af28-da42-4e58-b094-a4fa1c8e3f25.Foo, ...
        sqlString.Append($" FROM {_schemaWithSeparator}{parentTableName}"); // FROM Foo_24b4af28-da42-4e58-b094-a4fa1c8e3f25
        sqlString.Append(joinStatement);
        if (queryParameters != null)
        {
            sqlString.Append(CreateWhereStatement(dataStructure, parentTableName, queryParameters));
        }

        // The subquery has its own ORDER BY so that OFFSET skips a fixed set of keys.
        sqlString.Append(CreateOrderByStatement(dataStructure, parentTableName));
        sqlString.Append(CreateOffsetAndLimit(pageIndex, pageAmount));
        sqlString.Append(_databaseType == SqlDatabaseType.MySql ? ") AS P)" : ")");

        return sqlString.ToString();
    }

    /// <summary>
    /// Creates SQL ' OFFSET {index} ROWS FETCH NEXT {amount} ROWS ONLY' or
    /// ' OFFSET {index} LIMIT {amount}' statement depending on the database.
    /// </summary>
    /// <param name="pageIndex"></param>
    /// <param name="pageAmount"></param>
    /// <returns></returns>
    private string CreateOffsetAndLimit(int pageIndex, int pageAmount)
    {
        switch (_databaseType)
        {
            case SqlDatabaseType.SqlServer:
            case SqlDatabaseType.Oracle:
                // SQL Server and Oracle use OFFSET ... ROWS FETCH NEXT. The other providers get
                // the OFFSET/LIMIT form.
                return $" OFFSET {pageIndex * pageAmount} ROWS FETCH NEXT {pageAmount} ROWS ONLY";
            case SqlDatabaseType.MySql:
                // MySQL/MariaDB take LIMIT first; OFFSET alone is not valid there.
                return $" LIMIT {pageAmount} OFFSET {pageIndex * pageAmount}";
            case SqlDatabaseType.Informix:
            default:
                return $" OFFSET {pageIndex * pageAmount} LIMIT {pageAmount}";
        }
    }

    /// <summary>
    /// Method that creates SQL WHERE statement based on query parameters
    /// </summary>
    /// <param name="dataStructure"></param>
    /// <param name="parentTableName"></param>
    /// <param name="queryParameters"></param>
    /// <param name="whereInserted"></param>
    /// <returns></returns>
    private string CreateWhereStatement(DataStructure dataStructure,
                                string parentTableName,
                                IEnumerable<QueryParameterDTO>? queryParameters,
                                bool whereInserted = false)
    {
        // A null or empty filter list gives no WHERE at all.
        if (queryParameters == null || queryParameters.IsNullOrEmpty())
        {
            return string.Empty;
        }
        
        StringBuilder sqlString = new StringBuilder();
        
        foreach (QueryParameterDTO queryParameter in queryParameters)
        {
            if (queryParameter.Data != null && queryParameter.Data.Count != 0)
            {
                Column? column = GetColumnFromString(queryParameter.ColumnId, dataStructure,
                                                    out string parentTable, out DataStructure? _);
                // A plain column id resolves to the root table. A dotted id resolves to the owning
                // child table, whose raw name must still be quoted.
                if (string.IsNullOrEmpty(parentTable))
                {
                    parentTable = parentTableName; // this is already quoted
                }
                else
                {
                    parentTable = _commandBuilder.QuoteIdentifier(parentTable); // quote it
                }
                // Ids that match no column are skipped silently.
                if (column != null)
                {
                    string? condition = "";
                    string quotedColumnOriginalName = _commandBuilder.QuoteIdentifier(column.OriginalName);
                    switch (queryParameter.Type)
                    {
                        case QueryParameterType.Equals:
                            // Only the first value is checked for emptiness. A blank first value
                            // drops the whole filter.
                            if (string.IsNullOrEmpty(queryParameter.Data[0]))
                            {
                                continue;
                            }

                            // Equals is the only filter that uses every value, joining them with
                            // OR. For example, ["a","b"] gives ( x LIKE @param1 OR x LIKE @param2
                            // ).
                            condition = "( " + string.Join(" OR ",
                                queryParameter.Data.Select(data => Equals(column.Type, parentTable, quotedColumnOriginalName, data))) + " )";
                            break;
                        case QueryParameterType.NotEquals:
                            if (string.IsNullOrEmpty(queryParameter.Data[0]))
                            {
                                continue;
                            }

                            // NotEquals, GreaterThan, LessThan and Contains use only the first value.
                            condition = NotEquals(column.Type, parentTable, quotedColumnOriginalName, queryParameter.Data[0]);
                            break;
                        case QueryParameterType.GreaterThan:
                            if (string.IsNullOrEmpty(queryParameter.Data[0]))
                            {
                                continue;
                            }

                            condition = GreaterThan(column.Type, parentTable, quotedColumnOriginalName, queryParameter.Data[0]);
                            break;
                        case QueryParameterType.LessThan:
                            if (string.IsNullOrEmpty(queryParameter.Data[0]))
                            {
                                continue;
                            }

                            condition = LessThan(column.Type, parentTable, quotedColumnOriginalName, queryParameter.Data[0]);
                            break;
                        case QueryParameterType.InBetween:
                            // InBetween with both bounds gives BETWEEN. With only a lower bound it
                            // becomes >=, and with only an upper bound it becomes <=. With neither
                            // bound the filter is skipped.
                            if (queryParameter.Data.Count >= 2 && !string.IsNullOrEmpty(queryParameter.Data[0]) && !string.IsNullOrEmpty(queryParameter.Data[1]))
                            {
                                condition = Between(column.Type, parentTable, quotedColumnOriginalName, queryParameter.Data[0], queryParameter.Data[1]);
                            }
                            else if (!string.IsNullOrEmpty(queryParameter.Data[0]))
                            {
                                condition = GreaterThan(column.Type, parentTable, quotedColumnOriginalName, queryParameter.Data[0]);
                            }
                            else
                            {
                                if (queryParameter.Data.Count < 2 || string.IsNullOrEmpty(queryParameter.Data[1]))
                                {
                                    continue;
                                }

                                condition = LessThan(column.Type, parentTable, quotedColumnOriginalName, queryParameter.Data[1]);
                            }

                            break;
                        case QueryParameterType.Contains:
                            if (string.IsNullOrEmpty(queryParameter.Data[0]))
                            {
                                continue;
                            }

                            condition = In(column.Type, parentTable, quotedColumnOriginalName, queryParameter.Data[0]);
                            break;
                    }
                    
                    if (condition != null)
                    {
                        // Separate filters are combined with AND. whereInserted lets a caller add
                        // these filters to a WHERE it has already written.
                        if (!whereInserted)
                        {
                            sqlString.Append(" WHERE ");
                            whereInserted = true;
                        }
                        else
                        {
                            sqlString.Append(" AND ");
                        }

                        sqlString.Append(condition);
                    }
                }
            }
        }

        return sqlString.ToString();
    }

    /// <summary>
    /// SQL Less Than comparison
    /// </summary>
    /// <param name="dataType"></param>
    /// <param name="parentTableName"></param>
    /// <param name="columnOriginalName"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    private string LessThan(DataType dataType, string parentTableName, string columnOriginalName, string data)
    {
        string paramName = AddParameter(data, dataType);
        // Both comparisons include the bound value, so "less than" means <= and "greater than"
        // means >=.
        return $"{_schemaWithSeparator}{parentTableName}.{columnOriginalName} <= {paramName}"; // Foo_24b4af28-da42-4e58-b094-a4fa1c8e3f25.Foo <= ?
    }
    
    /// <summary>
    /// SQL Greater Than comparison
    /// </summary>
    /// <param name="dataType"></param>
    /// <param name="parentTableName"></param>
    /// <param name="columnOriginalName"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    private string GreaterThan(DataType dataType, string parentTableName, string columnOriginalName, string data)
    {
        string paramName = AddParameter(data, dataType);
        return $"{_schemaWithSeparator}{parentTableName}.{columnOriginalName} >= {paramName}";
    }
    
    /// <summary>
    /// SQL Between comparison
    /// </summary>
    /// <param name="dataType"></param>
    /// <param name="parentTableName"></param>
    /// <param name="columnOriginalName"></param>
    /// <param name="lowerBound"></param>
    /// <param name="upperBound"></param>
    /// <returns></returns>
    private string Between(DataType dataType, string parentTableName, string columnOriginalName, string lowerBound, string upperBound)
    {
        string paramName1 = AddParameter(lowerBound, dataType);
        string paramName2 = AddParameter(upperBound, dataType);
        return $"{_schemaWithSeparator}{parentTableName}.{columnOriginalName} BETWEEN {paramName1} AND {paramName2}";
    }
    
    /// <summary>
    /// SQL Equals comparison
    /// </summary>
    /// <param name="dataType"></param>
    /// <param name="parentTableName"></param>
    /// <param name="columnOriginalName"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    private string Equals(DataType dataType, string parentTableName, string columnOriginalName, string data)
    {
        string paramName = AddParameter(data, dataType);
        // For Text columns, equality is a lower-cased LIKE. It ignores case, and any
        // % or _ in the value act as wildcards.
        if (dataType is DataType.Text)
        {
            // case insensitive check
            return $"LOWER({_schemaWithSeparator}{parentTableName}.{columnOriginalName}) LIKE LOWER({paramName})";
        }
        return $"{_schemaWithSeparator}{parentTableName}.{columnOriginalName} = {paramName}";
    }
    
    /// <summary>
    /// SQL Not Equals comparison
    /// </summary>
    /// <param name="dataType"></param>
    /// <param name="parentTableName"></param>
    /// <param name="columnOriginalName"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    private string NotEquals(DataType dataType, string parentTableName, string columnOriginalName, string data)
    {
        string paramName = AddParameter(data, dataType);
        // NotEquals uses the same lower-cased LIKE test, negated.
        if (dataType is DataType.Text)
        {
            // case insensitive check
            return $"LOWER({_schemaWithSeparator}{parentTableName}.{columnOriginalName}) NOT LIKE LOWER({paramName})";
        }
        return $"{_schemaWithSeparator}{parentTableName}.{columnOriginalName} <> {paramName}";
    }
    
    /// <summary>
    /// SQL LIKE comparison
    /// </summary>
    /// <param name="dataType"></param>
    /// <param name="parentTableName"></param>
    /// <param name="columnOriginalName"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    private string In(DataType dataType, string parentTableName, string columnOriginalName, string data)
    {
        // The value is wrapped in % so it matches anywhere in the column. For example, "ab"
        // becomes "%ab%".
        string paramName = AddParameter("%"+data+"%", dataType);
        if (dataType is DataType.Text)
        {
            return $"LOWER({_schemaWithSeparator}{parentTableName}.{columnOriginalName}) LIKE LOWER({paramName})";
        }

        // Non-text columns are cast to Text (CHAR on MySQL/MariaDB, which has no CAST to Text) so
        // the substring match works on their printed form. The parameter was added with the
        // column's type, so its parse usually fails and it stays a string.
        string textType = _databaseType == SqlDatabaseType.MySql ? "CHAR" : "Text";
        return $"CAST({_schemaWithSeparator}{parentTableName}.{columnOriginalName} as {textType}) LIKE {paramName}";
    }

    /// <summary>
    /// SQL Order By statement
    /// </summary>
    /// <param name="dataStructure"></param>
    /// <param name="parentTableName"></param>
    /// <returns></returns>
    private string CreateOrderByStatement(DataStructure dataStructure, string parentTableName)
    {
        List<Column> primaryKeys = dataStructure.Columns.Where(x => x.PrimaryKey).ToList();

        if (primaryKeys.Count == 0)
        {
            return string.Empty;
        }
        
        StringBuilder sqlString = new StringBuilder();
        sqlString.Append(" ORDER BY ");

        List<string> primaryKeyColumns = primaryKeys.Select(pk => _schemaWithSeparator + parentTableName + "." + _commandBuilder.QuoteIdentifier(pk.OriginalName)).ToList();
        // PostgreSQL and MySQL list the columns without parentheses
        switch (_databaseType)
        {
            case SqlDatabaseType.PostgreSql:
            case SqlDatabaseType.MySql:
                // "ORDER BY "Foo_24b4af28-da42-4e58-b094-a4fa1c8e3f25"."Foo", "Foo_24b4af28-da42-4e58-b094-a4fa1c8e3f25"."b""
                sqlString.Append(string.Join(", ", primaryKeyColumns));
                break;
            default:
                // sql with square brackets "ORDER BY ([Foo_f5a71bd5-cea5-4a7e-a7d8-d9039b465585].[Foo], [Foo_f5a71bd5-cea5-4a7e-a7d8-d9039b465585].[b])"
                sqlString.Append('(');
                sqlString.Append(string.Join(", ", primaryKeyColumns));
                sqlString.Append(')');
                break;
        }

        return sqlString.ToString();
    }

    /// <summary>
    /// Method for parsing SQL table.column string into a Column object
    /// </summary>
    /// <param name="columnId"></param>
    /// <param name="dataStructure"></param>
    /// <param name="parentTableName">parent table name is returned as an out parameter</param>
    /// <param name="parentDataStructure">parent data structure is returned as an out parameter</param>
    /// <returns></returns>
    public static Column? GetColumnFromString(string columnId, 
        DataStructure dataStructure, 
        out string parentTableName,
        out DataStructure? parentDataStructure)
    {
        // Each dot-separated part steps one level down: the first part is looked up in the given
        // structure and each later part in the previous column's child structure. For example,
        // "orders.lines.qty" returns the qty column and puts lines' OriginalName in
        // parentTableName. Keys are compared with string.Equals, so case matters.
        string[] columnIdParts = columnId.Split('.');
        Column? column = null;
        // With a single-part id, both out values stay null.
        parentTableName = null!;
        parentDataStructure = null!;
        foreach (string key in columnIdParts)
        {
            if (column == null)
            {
                // When the first part is not found, column stays null, so each later part is
                // looked up again at the top level.
                column = dataStructure.Columns.FirstOrDefault(x => x.Key.Equals(key));
            }
            else
            {
                parentTableName = column.OriginalName;
                parentDataStructure = column.ChildDataStructure;
                // The loop stops and returns null at the first part that is not found.
                column = column.ChildDataStructure!.Columns.FirstOrDefault(x => x.Key.Equals(key));
                if (column == null)
                {
                    break;
                }
            }
        }

        return column;
    }
    
    /// <summary>
    /// Dispose builder.
    /// </summary>
    public void Dispose()
    {
        // The command builder is the only resource this class holds.
        _commandBuilder.Dispose();
    }
}
