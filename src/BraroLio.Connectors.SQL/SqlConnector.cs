/*
 * Runs reads, file lookups, stored procedure calls, upserts and deletes against a SQL database
 * whose kind is fixed by the connector's "databaseType" property. Each data operation opens its
 * own connection from ConnectorData.Properties, runs commands built by SqlQueryBuilder or taken
 * from the caller, and closes the connection before returning, so no connection is held between
 * calls. Every read path goes through QueryDbDataCommand, which turns flat reader rows into
 * DataTable rows, merging rows that share a primary key and nesting child tables built by
 * CreateNewRowData, CreateChildDataTable and UpdateRowData. Upserts send one INSERT with a
 * conflict clause per row inside a single transaction. Deletes first read the keys of matching
 * rows for the root table and each nested table, then delete those keys with the nested tables
 * handled before the root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using BraroLio.Connectors.SQL.Helpers;
using BraroLio.Connectors.SQL.Models;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Models;
using BraroLio.Shared.Models.DTOs;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace BraroLio.Connectors.SQL
{
    public class SqlConnector : BaseConnector
    {
        /// <summary>
        /// Set once in the constructor; selects the connection kind and query dialect passed to the
        /// helpers, and the quote character and upsert syntax used here (MySql against every other
        /// type).
        /// </summary>
        private readonly SqlDatabaseType _databaseType;
        /// <summary>
        /// Kept in this class for trace output of command text and for delete warnings; the other
        /// messages go through the base class's Logger.
        /// </summary>
        private readonly ILogger<BaseConnector> _logger;
        public SqlConnector(
        ConnectorDTO connector,
        ILogger<BaseConnector> logger,
        IMemoryCache cache,
        IBaseConnectorHelper baseConnectorHelper) : base(connector, logger, cache, baseConnectorHelper) 
        { 
            _logger = logger;
            // Properties must be a Dictionary<string, object> holding "databaseType", or
            // construction throws on the cast or the missing key; Convert.ToInt32 accepts the
            // number as an int, a long or numeric text such as "2" before the enum cast.
            _databaseType = (SqlDatabaseType)Convert.ToInt32(((Dictionary<string, object>)connector.Properties)["databaseType"]);
        }

        /// <summary>
        /// Only checks that the database can be reached: the connection is opened and closed at
        /// once, and nothing is kept for later calls.
        /// </summary>
        protected async override Task<ConnectResult> Connect(Dictionary<string, object> properties)
        {
            // Checks the properties passed in, not the stored ConnectorData.Properties; when a
            // required one is missing, no connection is attempted.
            if (!SqlConnectionHelpers.ContainsAllNeededProperties(_databaseType, properties))
            {
                string errorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - SQL connector properties need to be filled in";
                Logger.LogError(errorMessage);
                return new ConnectResult
                {
                    Connected = false,
                    ErrorMessage = errorMessage
                };  
            }

            Logger.LogInformation(
                "{ConnectorType} {ConnectorId} - Setting up connection parameters", 
                ConnectorData.Type, 
                Id);

            DbConnection connection = SqlConnectionHelpers.GetConnection(_databaseType, properties);

            Logger.LogInformation(
                "{ConnectorType} {ConnectorId} - Database connecting", 
                ConnectorData.Type, 
                Id);

            try
            {
                await connection.OpenAsync();
                Logger.LogInformation(
                    "{ConnectorType} {ConnectorId} - Database connection succeeded", 
                    ConnectorData.Type, 
                    Id);

                connection.Close();
                return new ConnectResult { Connected = true };
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex, 
                    "{ConnectorType} {ConnectorId} - Database connection failed with the following error", 
                    ConnectorData.Type, 
                    Id);

                // The returned message is fixed; the exception detail goes only to the log.
                return new ConnectResult { Connected = false, ErrorMessage = "Database connection failed" };
            }
        }

        public override async Task<GetDataResult> GetData(
            ConnectorDataStructureDTO connectorDataStructure,
            List<QueryParameterDTO>? queryParameters = null, 
            int? pageIndex = null, 
            int? pageAmount = null,
            List<string>? orderBy = null)
        {
            // The await using declaration disposes the connection on every return below, including
            // the early failure returns.
            await using DbConnection connection = SqlConnectionHelpers.GetConnection(_databaseType, ConnectorData.Properties);

            try
            {
                await connection.OpenAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex, 
                    "{ConnectorType} {ConnectorId} - Database connection failed with the following error", 
                    ConnectorData.Type, 
                    Id);
                return new GetDataResult(GetDataResultCode.Failure, null, "Database connection failed while fetching data");
            }

            List<Column> columns = new List<Column>();
            // The indexer requires a "table" key; a key whose value is null makes ToString yield
            // null and ends in the Failure result below.
            string? table = connectorDataStructure.Properties["table"]?.ToString();

            if (table == null)
            {
                return new GetDataResult(GetDataResultCode.Failure, null, $"{ConnectorData.Type} {ConnectorData.Id} - Table not provided");
            }

            // The schema is optional; a missing key passes null to the query builder.
            string? schema = connectorDataStructure.Properties.TryGetValue("schema", out var schemaVal) ? schemaVal.ToString() : null;
            SqlQueryBuilder sqlQueryBuilder = new SqlQueryBuilder(_databaseType, schema);

            DataTable dataTable = BaseConnectorHelper.GetDefaultTable(connectorDataStructure);

            int rowCount = 0;

            // Besides the command, this fills columnOrder and columns, which QueryDbDataCommand
            // needs to match each reader field, by position, to a column of the result.
            DbCommand dataCommand = sqlQueryBuilder.CreateGetDataSqlQuery(connectorDataStructure, table, out Dictionary<string, Column> columnOrder, columns, queryParameters, pageIndex, pageAmount, orderBy);
            dataCommand.Connection = connection;

            // The count command gets the filters but not the page or order arguments, so its count
            // does not depend on which page was requested.
            DbCommand countCommand = sqlQueryBuilder.CreateCountSqlQuery(connectorDataStructure, table, queryParameters);
            countCommand.Connection = connection;

            try
            {
                _logger.LogTrace(
                        "{ConnectorType} {ConnectorId} - Executing command {Command}",
                        ConnectorData.Type,
                        ConnectorData.Id,
                        dataCommand.CommandText
                    );

                // QueryDbDataCommand disposes dataCommand itself once its reader is done.
                dataTable = await QueryDbDataCommand(dataCommand, dataTable, columnOrder, columns);

                _logger.LogTrace(
                        "{ConnectorType} {ConnectorId} - Executing command {Command}",
                        ConnectorData.Type,
                        ConnectorData.Id,
                        countCommand.CommandText
                    );

                // Reached only after the data query succeeds; if that query throws first, the
                // finally block below is what disposes the count command.
                await using (countCommand)
                {
                    await using (DbDataReader reader = await countCommand.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            object[] rowData = new object[1];

                            reader.GetValues(rowData);

                            // rowCount stays 0 when the count query returns no row, NULL, or a
                            // value whose text does not parse as an int, such as 3000000000, which
                            // is above int.MaxValue.
                            if (rowData[0] != DBNull.Value && int.TryParse(rowData[0].ToString(), out int parsedCount))
                            {
                                rowCount = parsedCount;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the connection failure message, this one carries ex.Message back to the
                // caller.
                string errorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - Data retrieval failed with the following error: {ex.Message}";

                Logger.LogError(
                    ex,
                    errorMessage
                );

                return new GetDataResult(GetDataResultCode.Failure, null, errorMessage);
            }
            finally
            {
                dataCommand.Dispose();
                countCommand.Dispose();
                await connection.CloseAsync();
            }

            // The table is also returned serialized to JSON by Newtonsoft; rowCount is the
            // separate count, not the number of rows in the table.
            return new GetDataResult(GetDataResultCode.Success, dataTable, JsonConvert.SerializeObject(dataTable), rowCount);
        }

        /// <summary>
        /// Runs caller-supplied SQL as is and maps its result with the caller's columnOrder and
        /// columns, so the SELECT's fields must come in columnOrder's order.
        /// </summary>
        public async Task<GetDataResult> GetDataRaw(
            ConnectorDataStructureDTO connectorDataStructure, 
            string rawSQL, 
            List<Column> dataStructureColumns, 
            Dictionary<string, Column> columnOrder)
        {
            DbConnection connection = SqlConnectionHelpers.GetConnection(_databaseType, ConnectorData.Properties);
            
            try
            {
                await connection.OpenAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex, 
                    "{ConnectorType} {ConnectorId} - Database connection failed with the following error", 
                    ConnectorData.Type, 
                    Id);
                return new GetDataResult(GetDataResultCode.Failure, null, "Database connection failed while fetching data");
            }

            DataTable dataTable = BaseConnectorHelper.GetDefaultTable(connectorDataStructure);

            SqlQueryBuilder sqlQueryBuilder = new SqlQueryBuilder(_databaseType, null);
            // The parameter dictionary is empty, so every value must be written into rawSQL
            // itself.
            DbCommand dataCommand = sqlQueryBuilder.CreateDbCommand(rawSQL, new Dictionary<string, object>());
            dataCommand.Connection = connection;
            
            try
            {
                dataTable = await QueryDbDataCommand(dataCommand, dataTable, columnOrder, dataStructureColumns);
            }
            catch (Exception ex)
            {
                string errorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - Data retrieval failed with the following error: {ex.Message}";

                Logger.LogError(
                    ex,
                    errorMessage
                );

                return new GetDataResult(GetDataResultCode.Failure, null, errorMessage);
            }
            finally
            {
                dataCommand.Dispose();
                await connection.CloseAsync();
            }

            // The count is rows after merging by primary key, which can be fewer than the rows the
            // reader returned.
            return new GetDataResult(GetDataResultCode.Success, dataTable, JsonConvert.SerializeObject(dataTable), dataTable.Rows.Count);
        }

        /// <summary>
        /// Loads file contents and names for the given mappings; returns null when the database
        /// cannot be reached and a possibly empty list otherwise.
        /// </summary>
        public override async Task<List<QueryFileDTO>?> GetFiles(ConnectorDataStructureDTO connectorDataStructure, IEnumerable<FileColumnMapping> fileColumnMappings)
        {
            await using DbConnection connection = SqlConnectionHelpers.GetConnection(_databaseType, ConnectorData.Properties);

            try
            {
                await connection.OpenAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex,
                    "{ConnectorType} {ConnectorId} - Database connection failed with the following error",
                    ConnectorData.Type,
                    Id);
                return null;
            }

            string? schema = connectorDataStructure.Properties.TryGetValue("schema", out var schemaVal) ? schemaVal.ToString() : null;
            SqlQueryBuilder queryBuilder = new SqlQueryBuilder(_databaseType, schema);

            List<QueryFileDTO> files = new List<QueryFileDTO>();
            // One query per distinct column, carrying the primary keys of every mapping for that
            // column; for example, two mappings on "Photo" and one on "Doc" give two queries.
            foreach(IGrouping<string ,FileColumnMapping> mappingGroup in fileColumnMappings.GroupBy(x => x.Column))
            {
                // A null command means the builder produced no query for this group, which is then
                // skipped.
                DbCommand? fileQueryCommand = queryBuilder.CreateFileSqlQuery(connectorDataStructure, mappingGroup.Key, mappingGroup.Select(x => (Dictionary<string, object>)x.PrimaryKey));

                if(fileQueryCommand != null)
                {
                    fileQueryCommand.Connection = connection;
                    try
                    {
                        await using (fileQueryCommand)
                        {
                            await using (DbDataReader reader = await fileQueryCommand.ExecuteReaderAsync())
                            {
                                while (await reader.ReadAsync())
                                {
                                    // Each result row must have the file content in its first
                                    // field and the name in its second; rows with NULL in either
                                    // are skipped.
                                    object[] rowData = new object[2];

                                    reader.GetValues(rowData);

                                    if (rowData[0] != DBNull.Value && rowData[1] != DBNull.Value)
                                    {
                                        // The as cast leaves Data null when the first field is not
                                        // a byte array.
                                        files.Add(new QueryFileDTO() { Data = rowData[0] as byte[], Name = rowData[1].ToString() });
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed group is logged and skipped; files from the other groups are
                        // still returned.
                        Logger.LogError(
                            ex,
                            "SQL connector {ConnectorId} - File retrieval failed",
                            Id);
                    }
                    finally
                    {
                        fileQueryCommand.Dispose();
                    }
                }
            }

            // The await using declaration also disposes the connection after this return.
            await connection.CloseAsync();
            return files;
        }

        /// <summary>
        /// Calls a procedure, or a table-valued function when storedProcedureIsFunction is set, and
        /// reads its result set into the structure's default table; Informix over ODBC takes its
        /// own path whatever the flag.
        /// </summary>
        public async Task<GetDataResult> GetStoredProcedure(
            ConnectorDataStructureDTO connectorDataStructure,
            string storedProcedureName,
            Dictionary<string, object> parameters,
            bool storedProcedureIsFunction)
        {
            DbConnection connection = SqlConnectionHelpers.GetConnection(_databaseType, ConnectorData.Properties);

            try
            {
                await connection.OpenAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex,
                    "{ConnectorType} {ConnectorId} - Database connection failed with the following error",
                    ConnectorData.Type,
                    Id);
                return new GetDataResult(GetDataResultCode.Failure, null, "Database connection failed while fetching data");
            }

            DataTable dataTable = BaseConnectorHelper.GetDefaultTable(connectorDataStructure);

            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    // One fixed list is used for both the placeholders and the binding loop, so
                    // position i in the SQL text and parameter i refer to the same entry.
                    List<KeyValuePair<string, object>> parameterList = parameters.ToList();
                    bool useIndexedParameterNames = false;

                    // On Informix over ODBC, parameters are positional, so the call uses one "?"
                    // per parameter. They are bound in dictionary enumeration order, and the names
                    // are ignored by the driver. The ODBC call escape lets the driver write the
                    // call, as a bare CALL is no statement outside a routine there.
                    if (connection is OdbcConnection && connection.ConnectionString.Contains("Informix", StringComparison.OrdinalIgnoreCase))
                    {
                        string placeholders = string.Join(", ", parameters.Keys.Select(_ => "?"));
                        command.CommandText = $"{{CALL {storedProcedureName}({placeholders})}}";
                        command.CommandType = CommandType.Text;
                    }
                    else if (storedProcedureIsFunction)
                    {
                        // Example: parameters {a: 1, b: null} with function name f give "SELECT *
                        // FROM f(@p0, @p1)", bound as p0 = 1 and p1 = DBNull.Value.
                        string parameterPlaceholders = string.Join(", ", parameterList.Select((_, i) => $"@p{i}"));
                        command.CommandText = $"SELECT * FROM {storedProcedureName}({parameterPlaceholders})";
                        command.CommandType = CommandType.Text;
                        useIndexedParameterNames = true;
                    }
                    else
                    {
                        // For a plain procedure the dictionary keys are used as the parameter
                        // names, so they must match the procedure's own names.
                        command.CommandText = storedProcedureName;
                        command.CommandType = CommandType.StoredProcedure;
                    }

                    for (int i = 0; i < parameterList.Count; i++)
                    {
                        KeyValuePair<string, object> parameter = parameterList[i];
                        DbParameter parameterObj = command.CreateParameter();
                        parameterObj.ParameterName = useIndexedParameterNames ? $"p{i}" : parameter.Key;
                        // A null value is replaced by DBNull.Value, which is how ADO.NET
                        // parameters carry SQL NULL.
                        parameterObj.Value = parameter.Value ?? DBNull.Value;
                        command.Parameters.Add(parameterObj);
                    }

                    List<Column> connectorDataStructureColumns = connectorDataStructure?.DataStructure?.Columns ?? new List<Column>();

                    // Maps each column of the default table, in table order, to the structure
                    // column with the same Key, or to an empty Column when none matches;
                    // QueryDbDataCommand pairs reader field i with entry i, so the result set must
                    // return its fields in that order.
                    Dictionary<string, Column> dataTableToDataStructureMapping = dataTable.Columns
                        .Cast<DataColumn>()
                        .ToDictionary(
                            col => col.ColumnName,
                            col => connectorDataStructureColumns
                                       .FirstOrDefault(cdsCol => cdsCol.Key == col.ColumnName) ?? new Column()
                        );

                    dataTable = await QueryDbDataCommand(command, dataTable, dataTableToDataStructureMapping, connectorDataStructure?.DataStructure?.Columns ?? new List<Column>());
                }
            }
            catch (Exception ex)
            {
                string errorMessage = $"{ConnectorData.Type} {ConnectorData.Id} - Data retrieval failed: {ex.Message}";

                Logger.LogError(
                    ex,
                    errorMessage
                );

                return new GetDataResult(GetDataResultCode.Failure, null, errorMessage);
            }
            finally
            {
                await connection.CloseAsync();
            }

            // The message field is an empty string here rather than the table's JSON that GetData
            // returns.
            return new GetDataResult(GetDataResultCode.Success, dataTable, "", dataTable.Rows.Count);
        }

        /// <summary>
        /// Inserts or updates every row of dataTable into tableName in one transaction; throws on
        /// missing columns and rethrows database errors after rolling back.
        /// </summary>
        public async Task<InsertDataResult> UpsertDataTable(DataTable dataTable, IEnumerable<Column> columns, string tableName)
        {
            await using DbConnection connection = SqlConnectionHelpers.GetConnection(_databaseType, ConnectorData.Properties);

            try
            {
                await connection.OpenAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex,
                    "{ConnectorType} {ConnectorId} - Database connection failed with the following error",
                    ConnectorData.Type,
                    Id);
                return new InsertDataResult(InsertDataResultCode.Failure, "Database connection failed while upserting data");
            }

            // Every column key must exist in the DataTable. This check runs after the connection
            // is opened; the exception leaves it to the using declaration to close.
            List<string> missingColumns = columns
                .Select(c => c.Key)
                .Where(k => !dataTable.Columns.Contains(k))
                .ToList();

            if (missingColumns.Count != 0)
            {
                throw new InvalidOperationException("Missing expected columns in DataTable: " + string.Join(", ", missingColumns));
            }

            // The order of columns fixes both this column list and the order of values in each
            // row's parameters, which UpsertRow relies on to pair them.
            var columnNamesSqlString = string.Join(", ", columns.Select(c => QuoteIdentifier(c.OriginalName)));

            // The conflict target is the primary key columns; UpsertRow uses it only for database
            // types other than MySql.
            var conflictColumnNames = string.Join(", ", columns.Where(c => c.PrimaryKey).Select(c => QuoteIdentifier(c.OriginalName)));

            // Builds the update part of the upsert. Example: for non-key columns a and b, the
            // result is "a" = EXCLUDED."a", "b" = EXCLUDED."b", the ON CONFLICT / EXCLUDED form of
            // PostgreSQL; MySQL/MariaDB's ON DUPLICATE KEY UPDATE takes `a` = VALUES(`a`). A table
            // of key columns only sets its keys to the same values, as the part may not be empty.
            bool keyColumnsOnly = columns.All(c => c.PrimaryKey);
            var excludeClauseColumnNames = string.Join(", ", columns.Where(c => !c.PrimaryKey || keyColumnsOnly).Select(c => QuoteIdentifier(c.OriginalName)).Select(name => _databaseType == SqlDatabaseType.MySql ? $"{name} = VALUES({name})" : $"{name} = EXCLUDED.{name}"));

            // All rows share one transaction, so a failure on any row leaves none of them written;
            // an empty dataTable commits with nothing sent and still returns Success.
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    foreach (DataRow row in dataTable.Rows)
                    {
                        Dictionary<string, object> parameters = new();

                        foreach (Column column in columns)
                        {
                            string paramName = column.OriginalName;
                            // A DataRow returns DBNull.Value for an empty cell, so the value here
                            // is DBNull rather than null for missing data.
                            object paramValue = row[column.Key] ?? DBNull.Value;

                            parameters[paramName] = paramValue;
                        }

                        // Rows are sent one at a time and synchronously, one INSERT per row.
                        UpsertRow(connection!, transaction!, parameters, tableName, columnNamesSqlString, conflictColumnNames, excludeClauseColumnNames);
                    }

                    await transaction.CommitAsync();
                    return new InsertDataResult(InsertDataResultCode.Success);
                }
                catch
                {
                    // The rollback runs before the finally block closes the connection, then the
                    // exception goes on to the caller.
                    transaction.Rollback();
                    throw;
                }
                finally
                {
                    await connection.CloseAsync();
                }
            }
        }
        /// <summary>
        /// Builds and runs the single-row upsert inside the caller's transaction; parameters must
        /// list values in the same order as columnNamesSqlString.
        /// </summary>
        private void UpsertRow(DbConnection connection, DbTransaction transaction, Dictionary<string, object> parameters, string tableName, string columnNamesSqlString, string conflictColumnNames, string excludeClauseColumnNames)
        {
            List<string> parameterKeys = parameters.Keys.ToList();
            Dictionary<string, object> commandParameters = new();
            for (int i = 0; i < parameterKeys.Count; i++)
            {
                // Values are renamed p0, p1, … in key order, so a column name that would not be
                // valid as a parameter name still binds.
                commandParameters["p" + i] = parameters[parameterKeys[i]];
            }

            string columnParamsString = string.Join(", ", commandParameters.Keys.Select(k => "@" + k));

            // MySQL/MariaDB find the conflicting key themselves.
            var conflictActionString = _databaseType == SqlDatabaseType.MySql ? "ON DUPLICATE KEY UPDATE " : "ON CONFLICT (" + conflictColumnNames + ") DO UPDATE SET ";

            // Example with key column Id and column Name, not MySql: INSERT INTO "t" ("Id",
            // "Name") VALUES (@p0, @p1) ON CONFLICT ("Id") DO UPDATE SET "Name" = EXCLUDED."Name";
            // tableName is quoted whole, so it is taken as one identifier.
            string sql = $"INSERT INTO {QuoteIdentifier(tableName)} ({columnNamesSqlString}) VALUES ({columnParamsString}) {conflictActionString} {excludeClauseColumnNames};";

            SqlQueryBuilder queryBuilder = new SqlQueryBuilder(_databaseType, null);
            using (DbCommand command = queryBuilder.CreateDbCommand(sql, commandParameters))
            {
                command.Connection = connection;
                command.Transaction = transaction;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Wraps the name in double quotes (backticks on MySQL/MariaDB) and doubles any such quote
        /// inside it. Example: a"b becomes "a""b".
        /// </summary>
        private string QuoteIdentifier(string name)
        {
            string quote = _databaseType == SqlDatabaseType.MySql ? "`" : "\"";
            return quote + name.Replace(quote, quote + quote) + quote;
        }

        /// <summary>
        /// Deletes the rows matching primaryKeyList along with their nested rows, and returns true
        /// only when at least one row was deleted.
        /// </summary>
        public async override Task<bool> DeleteData(ConnectorDataStructureDTO connectorDataStructure, List<Dictionary<string, object>>? primaryKeyList)
        {
            await using DbConnection connection = SqlConnectionHelpers.GetConnection(_databaseType, ConnectorData.Properties);

            try
            {
                await connection.OpenAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex,
                    "{ConnectorType} {ConnectorId} - Database connection failed with the following error",
                    ConnectorData.Type,
                    Id);
                return false;
            }

            string? schema = connectorDataStructure.Properties.TryGetValue("schema", out var schemaVal) ? schemaVal.ToString() : null;
            SqlQueryBuilder queryBuilder = new SqlQueryBuilder(_databaseType, schema);

            // As in GetData, "table" must be present as a key, and a null value returns false.
            string? tableName = connectorDataStructure.Properties["table"]?.ToString();

            if (tableName == null)
            {
                return false;
            }

            List<Column> columns = new List<Column>();

            List<TablePrimaryKeyColumn> tablePrimaryKeys = new();
            // Collects, for the root table and each nested structure, the table name and the
            // dotted paths of its primary key columns.
            GetAllPrimaryKeyColumns(connectorDataStructure.DataStructure, tableName, tablePrimaryKeys, null);

            // The select returns the key values of the root and nested rows for the requested
            // keys, with columnOrder giving each field's position.
            DbCommand dataCommand = queryBuilder.CreateGetDataForDeleteSqlQuery(connectorDataStructure, tableName, out Dictionary<string, Column> columnOrder, columns, primaryKeyList);
            dataCommand.Connection = connection;

            List<TablePrimaryKeyData> tablePrimaryKeyDataEntries = new();

            await using (dataCommand)
            {
                await using (DbDataReader reader = await dataCommand.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        object[] rowData = new object[columnOrder.Count];

                        reader.GetValues(rowData);

                        // Walking the list backwards creates the entries of nested tables before
                        // the root's, so the delete loop below removes nested rows before the rows
                        // they belong to.
                        for (int i = tablePrimaryKeys.Count - 1; i >= 0; i--)
                        {
                            TablePrimaryKeyColumn tablePrimaryKeyColumns = tablePrimaryKeys[i];

                            // Each table gets one entry, created on the first reader row, that
                            // gathers the key sets of all later rows.
                            TablePrimaryKeyData? tablePrimaryKeyData = tablePrimaryKeyDataEntries.FirstOrDefault(x => x.TableName == tablePrimaryKeyColumns.TableName);
                            if (tablePrimaryKeyData == null)
                            {
                                tablePrimaryKeyData = new TablePrimaryKeyData()
                                {
                                    TableName = tablePrimaryKeyColumns.TableName,
                                    PrimaryKeyData = new()
                                };

                                tablePrimaryKeyDataEntries.Add(tablePrimaryKeyData);
                            }

                            Dictionary<string, object> rowPrimaryKeys = new Dictionary<string, object>();
                            bool allPrimaryKeysFilled = true;
                            foreach (string column in tablePrimaryKeyColumns.PrimaryKeys)
                            {
                                // The key's dotted path gives its position in columnOrder, which
                                // is also its position in rowData.
                                int index = columnOrder.Keys.ToList().IndexOf(column);
                                // A key path that no longer resolves to a column drops this
                                // table's key set for this reader row.
                                Column? col = SqlQueryBuilder.GetColumnFromString(column, connectorDataStructure.DataStructure, out string tableKey, out DataStructure dataStructure);
                                if(col == null)
                                {
                                    allPrimaryKeysFilled = false;
                                    break;
                                }
                                // Stored under the column's own Key, so the delete phase resolves
                                // it against this table's structure rather than the root's.
                                rowPrimaryKeys.Add(col.Key, rowData[index]);
                                tablePrimaryKeyData.DataStructure = dataStructure ?? connectorDataStructure.DataStructure;
                            }

                            if (allPrimaryKeysFilled)
                            {
                                // The same key set can be added more than once; for example, a
                                // parent joined to three children gives the parent's key three
                                // times, and the repeated deletes simply affect no rows.
                                tablePrimaryKeyData.PrimaryKeyData.Add(rowPrimaryKeys);
                            }
                        }
                    }
                }
            }

            int totalDeletedRows = 0;
            // There is no transaction: each delete stands on its own, and deletes done before a
            // failure stay done.
            foreach (TablePrimaryKeyData tablePrimaryKeyDataEntry in tablePrimaryKeyDataEntries)
            {
                foreach (Dictionary<string, object> primaryKeyKeyValuePairs in tablePrimaryKeyDataEntry.PrimaryKeyData)
                {
                    try
                    {
                        Dictionary<Column, object> primaryKeySQLList = new();

                        bool proceedNext = true;
                        foreach (KeyValuePair<string, object> primaryKey in primaryKeyKeyValuePairs)
                        {
                            // Keys are resolved again against the structure stored for their
                            // table, to get the Column objects the delete query needs.
                            Column? col = SqlQueryBuilder.GetColumnFromString(primaryKey.Key, tablePrimaryKeyDataEntry.DataStructure, out string tableKey, out DataStructure dataStructure);
                            
                            if(col == null)
                            {
                                proceedNext = false;
                                break;
                            }
                            
                            primaryKeySQLList.Add(col, primaryKey.Value);
                        }

                        if(!proceedNext)
                        {
                            continue;
                        }

                        DbCommand deleteCommand = queryBuilder.CreateDeleteSqlQuery(tablePrimaryKeyDataEntry.TableName, primaryKeySQLList);
                        deleteCommand.Connection = connection;

                        await using (deleteCommand)
                        {
                            int rowsAffected = await deleteCommand.ExecuteNonQueryAsync();
                            totalDeletedRows += rowsAffected;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is logged as a warning and the loop goes on with the
                        // next key set.
                        _logger.LogWarning(
                            ex,
                            "Something went wrong while deleting a row with the SQL connector"
                        );
                        continue;
                    }
                }
            }

            await connection.CloseAsync();

            // False covers both nothing matching and every delete failing.
            return totalDeletedRows > 0;
        }

        /// <summary>
        /// Runs a caller-written DELETE statement and returns the affected row count.
        /// </summary>
        public async Task<int> DeleteDataRaw(string deleteSql)
        {
            await using DbConnection connection = SqlConnectionHelpers.GetConnection(_databaseType, ConnectorData.Properties);

            try
            {
                await connection.OpenAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex,
                    "{ConnectorType} {ConnectorId} - Database connection failed with the following error",
                    ConnectorData.Type,
                    Id);

                // Returns 0 on connection failure, the same value as a delete that matched no
                // rows.
                return 0;
            }

            // These checks run after the connection is opened; a thrown exception leaves it to the
            // using declaration to close.
            if (string.IsNullOrWhiteSpace(deleteSql))
            {
                throw new ArgumentException("Delete SQL must be provided.", nameof(deleteSql));
            }

            // Only the statement's start is checked after leading whitespace: "  delete from t"
            // passes, while text that begins with WITH is rejected.
            if (!deleteSql.TrimStart().StartsWith("DELETE", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The SQL must be a DELETE statement");
            }

            using DbCommand command = connection.CreateCommand();
            command.CommandText = deleteSql;
            command.CommandType = CommandType.Text;

            int rowsAffected = await command.ExecuteNonQueryAsync();

            await connection.CloseAsync();

            return rowsAffected;
        }

        /// <summary>
        /// Reads every reader row into dataTable; field i is matched with the i-th entry of
        /// columnOrder, so the reader must have no more fields than columnOrder has entries, in the
        /// same order.
        /// </summary>
        private async Task<DataTable> QueryDbDataCommand(DbCommand dataCommand, DataTable dataTable, Dictionary<string, Column> columnOrder, List<Column> dataStructureColumns)
        {
            await using (dataCommand)
            {
                await using (DbDataReader reader = await dataCommand.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Sized by columnOrder so that positions found by name in the helper
                        // methods line up with reader field positions.
                        object[] rowData = new object[columnOrder.Count];

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Columns marked IsDictionary are read as JSON and stored as a
                            // dictionary instead of the raw value.
                            if (columnOrder.Values.ToList()[i].IsDictionary)
                            {
                                try
                                {
                                    JsonDocument jsonDoc = reader.GetFieldValue<JsonDocument>(i);
                                    // JSON null becomes an empty dictionary; System.Text.Json
                                    // leaves the inner values as JsonElement.
                                    rowData[i] = jsonDoc.RootElement.ValueKind == JsonValueKind.Null
                                        ? new Dictionary<string, object>()
                                        : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(jsonDoc) ?? new Dictionary<string, object>();
                                }
                                catch (Exception)
                                {
                                    // A field that cannot be read or deserialized as a JSON
                                    // object, such as a JSON array, also becomes an empty
                                    // dictionary.
                                    rowData[i] = new Dictionary<string, object>();
                                }

                                continue;
                            }

                            rowData[i] = reader.GetValue(i);
                        }

                        // A row whose primary key already exists in the table is merged into it
                        // rather than added again.
                        object[]? existingRow = GetExistingDataRow(dataTable, columnOrder, rowData);

                        if (existingRow == null)
                        {
                            object[]? newRowData = CreateNewRowData(dataTable, columnOrder, dataStructureColumns, rowData);

                            try
                            {
                                // Two reader rows with the same key add a duplicate only when no
                                // existing row was found first; the ConstraintException case is
                                // logged and the row skipped.
                                dataTable.Rows.Add(newRowData);
                            }
                            catch (ConstraintException ex)
                            {
                                Logger.LogWarning(
                                    ex,
                                    "SQL connector {ConnectorId} - There is a duplicate row in the database, row is skipped",
                                    Id
                                );
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError(
                                    ex,
                                    "SQL connector {ConnectorId} - Something went wrong while adding a new row to the DataTable",
                                    Id
                                );
                            }
                        }
                        else
                        {
                            // The existing row's nested tables receive this reader row's child
                            // data; its plain values stay as first read.
                            UpdateRowData(dataTable, columnOrder, dataStructureColumns, existingRow, rowData);
                        }
                    }
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Returns the values of the row whose primary key equals the key read from rowData, or
        /// null when the table has no primary key or no row matches.
        /// </summary>
        private static object[]? GetExistingDataRow(DataTable dataTable, Dictionary<string, Column> columnOrder, object[] rowData, string? parentKey = null)
        {
            if(dataTable.PrimaryKey.Length == 0)
            {
                return null;
            }

            DataColumn[] primaryKeyColumns = dataTable.PrimaryKey;
            object[] primaryKeyValues = new object[primaryKeyColumns.Length];

            for (int i = 0; i < primaryKeyColumns.Length; i++)
            {
                // For a child table the key is looked up under its dotted path; for example,
                // parentKey "orders" and key column Id give "orders.Id".
                int primaryKeyIndex = columnOrder.Keys.ToList().IndexOf(parentKey != null ? parentKey + "." + primaryKeyColumns[i].ColumnName : primaryKeyColumns[i].ColumnName);
                primaryKeyValues[i] = rowData[primaryKeyIndex];
            }

            // Rows.Find matches on the table's PrimaryKey columns in their declared order, which
            // is the order primaryKeyValues is filled in.
            DataRow? existingRow = dataTable.Rows.Find(primaryKeyValues);

            // ItemArray gives a new array, but any DataTable inside it is the same object the
            // stored row holds, so UpdateRowData can add rows to it.
            return existingRow?.ItemArray;
        }

        /// <summary>
        /// Builds the value array for one row of dataTable from rowData, descending into
        /// child-table columns; returns null when a key column is NULL or when every mapped plain
        /// column is NULL.
        /// </summary>
        private object[]? CreateNewRowData(DataTable dataTable, Dictionary<string, Column> columnOrder, List<Column> dataStructureColumns, object[] rowData, string? parentKey = null)
        {
            object[] newRowData = new object[dataTable.Columns.Count];
            bool isNewRow = true;

            for (int dtColNum = 0; dtColNum < dataTable.Columns.Count; dtColNum++)
            {
                DataColumn dataTableColumn = dataTable.Columns[dtColNum];

                if (dataTableColumn.DataType == typeof(DataTable))
                {
                    // A child-table column gets its own table built from the same reader row under
                    // the extended dotted path.
                    newRowData[dtColNum] = CreateChildDataTable(dataTableColumn, columnOrder, dataStructureColumns, rowData, parentKey);
                }
                else
                {
                    int dataColIndex = columnOrder.Keys.ToList().IndexOf(parentKey != null ? parentKey + "." + dataTableColumn.ColumnName : dataTableColumn.ColumnName);

                    if (dataColIndex == -1)
                    {
                        // Table columns absent from columnOrder are left null in the new row.
                        continue;
                    }

                    object columnValue = rowData[dataColIndex];

                    // A NULL primary key drops the row; for example, a left join with no child
                    // match gives no child row.
                    if (dataTable.PrimaryKey.Contains(dataTableColumn) && columnValue is DBNull)
                    {
                        return null;
                    }

                    // isNewRow stays true only while every plain column seen so far is NULL; the
                    // first non-NULL value turns it false for good.
                    if (isNewRow)
                    {
                        isNewRow = columnValue is DBNull;   
                    }

                    if (rowData[dataColIndex] is DBNull && dataTableColumn.DataType != typeof(string))
                    {
                        Type columnType = dataTableColumn.DataType;

                        if (columnType.IsValueType)
                        {
                            // A NULL read for a value-type column becomes that type's default,
                            // such as 0 for int or false for bool; strings and other reference
                            // types keep DBNull.
                            columnValue = Activator.CreateInstance(columnType);
                        }
                    }

                    if(dataTableColumn.DataType == typeof(TimeSpan))
                    {
                        try
                        {
                            switch (columnValue)
                            {
                                case string s:
                                    columnValue = TimeSpanExtensions.ParseCustom(s);
                                    break;
                                case IConvertible conv:
                                    // Numbers are taken as seconds; for example, 90 becomes
                                    // 00:01:30. A TimeSpan value matches neither case and is kept.
                                    columnValue = TimeSpan.FromSeconds(Convert.ToDouble(conv));
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                            columnValue = TimeSpan.Zero;
                        }
                    }

                    if (columnValue != null && !(columnValue is DBNull) && dataTableColumn.DataType.IsGenericType)
                    {
                        Type type = dataTableColumn.DataType.GetGenericTypeDefinition();
                        // Only List<T> columns are converted; an array value becomes a List of the
                        // column's element type, while any other value is stored unchanged.
                        if (type?.GetGenericTypeDefinition() == typeof(List<>))
                        {
                            Type elementType = dataTableColumn.DataType.GetGenericArguments()[0];

                            if (columnValue.GetType().IsArray)
                            {
                                // Copied into an array of the element type first, widening
                                // numbers such as int to the column's double.
                                Array elements = Array.CreateInstance(elementType, ((Array)columnValue).Length);
                                Array.Copy((Array)columnValue, elements, elements.Length);

                                columnValue = typeof(System.Linq.Enumerable)
                                    .GetMethod("ToList")
                                    .MakeGenericMethod(elementType)
                                    .Invoke(null, new object[] { elements });
                            }
                        }
                    }

                    newRowData[dtColNum] = columnValue;
                }
            }

            // When every mapped plain value was NULL, no row is returned, so a child with no data
            // gives an empty child table instead of a row of defaults.
            if(isNewRow)
            {
                return null;
            }

            return newRowData;
        }

        /// <summary>
        /// Creates a nested table for one child-table column, holding at most the single row built
        /// from rowData under that column's path.
        /// </summary>
        private DataTable CreateChildDataTable(DataColumn dataTableColumn, Dictionary<string, Column> columnOrder, List<Column> dataStructureColumns, object[] rowData, string? parentKey = null)
        {
            // The structure column is found by Key only among the columns passed in; when none
            // matches, null goes to the helper.
            Column? dsColumn = dataStructureColumns.FirstOrDefault(x => x.Key == dataTableColumn.ColumnName);
            DataTable childDataTable = BaseConnectorHelper.GetDefaultChildDataTable(dsColumn);
            // The column name is appended to the dotted path, so a grandchild column is read from
            // rowData as, for example, "orders.lines.Id".
            object[]? childRowData = CreateNewRowData(childDataTable, columnOrder, dataStructureColumns, rowData, parentKey != null ? parentKey + "." + dataTableColumn.ColumnName : dataTableColumn.ColumnName);

            if (childRowData != null)
            {
                childDataTable.Rows.Add(childRowData);
            }

            return childDataTable;
        }

        /// <summary>
        /// Merges a later reader row into an existing row by walking its child-table columns only;
        /// plain columns are never overwritten.
        /// </summary>
        private void UpdateRowData(DataTable dataTable, Dictionary<string, Column> columnOrder, List<Column> dataStructureColumns, object[] existingRow, object[] rowData, string? parentKey = null)
        {
            for (int dtColNum = 0; dtColNum < dataTable.Columns.Count; dtColNum++)
            {
                if (dataTable.Columns[dtColNum].DataType == typeof(DataTable))
                {
                    DataTable? childDataTable = existingRow[dtColNum] as DataTable;

                    if (childDataTable != null)
                    {
                        // The path built here is what GetExistingDataRow and CreateNewRowData use
                        // to find this child's fields in rowData.
                        string? childParentKey = parentKey != null ? parentKey + "." + dataTable.Columns[dtColNum].ColumnName : dataTable.Columns[dtColNum].ColumnName;
                        object[]? existingChildRowData = GetExistingDataRow(childDataTable, columnOrder, rowData, childParentKey);

                        if (existingChildRowData == null)
                        {
                            object[]? childRowData = CreateNewRowData(childDataTable, columnOrder, dataStructureColumns, rowData, childParentKey);

                            if (childRowData != null)
                            {
                                // The child table is the one referenced by the stored row, so the
                                // added row appears there; for example, reader rows (1, A) and (1,
                                // B) leave parent 1 with children A and B.
                                childDataTable.Rows.Add(childRowData);
                                existingRow[dtColNum] = childDataTable;
                            }
                        }
                        else
                        {
                            // A child row that already exists is walked in turn, so deeper levels
                            // merge the same way.
                            UpdateRowData(childDataTable, columnOrder, dataStructureColumns, existingChildRowData, rowData, childParentKey);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one entry per table reached from dataStructure; a table already listed is not
        /// added again, so a name reached twice keeps the key paths of its first path.
        /// </summary>
        private static List<TablePrimaryKeyColumn> GetAllPrimaryKeyColumns(DataStructure dataStructure, string tableName, List<TablePrimaryKeyColumn> tablePrimaryKeys, string? parentKey = null, bool isList = false)
        {
            if (tablePrimaryKeys.Select(x => x.TableName).Contains(tableName))
            {
                return tablePrimaryKeys;
            }

            // Key paths carry the parent path, for example "orders.Id" for an Id key inside the
            // "orders" column.
            IEnumerable<string> primaryColumns = dataStructure.Columns.Where(x => x.PrimaryKey).Select(x => parentKey != null ? parentKey + "." + x.Key : x.Key);

            TablePrimaryKeyColumn tablePrimaryKeyColumn = new TablePrimaryKeyColumn()
            {
                TableName = tableName,
                PrimaryKeys = primaryColumns
            };

            // Tables that are not lists are added before their children and lists after them; with
            // root R, list L and its child G the order is R, G, L, which DeleteData walks as L, G,
            // R.
            if(!isList)
            {
                tablePrimaryKeys.Add(tablePrimaryKeyColumn);
            }

            foreach (Column column in dataStructure.Columns.Where(x => x.Type == Shared.Database.Models.DataType.DataStructure))
            {
                // The nested table's name is the column's OriginalName, and its paths extend the
                // parent path with the column's Key.
                tablePrimaryKeys = GetAllPrimaryKeyColumns(column.ChildDataStructure, column.OriginalName, tablePrimaryKeys, parentKey != null ? parentKey + "." + column.Key : column.Key, column.IsList);
            }

            if(isList)
            {
                tablePrimaryKeys.Add(tablePrimaryKeyColumn);
            }

            return tablePrimaryKeys;
        }

        /// <summary>
        /// Only logs: connections are opened and closed inside each operation, so nothing is left
        /// open here to close.
        /// </summary>
        public override void Close()
        {
            Logger.LogInformation(
                    "SQL connector {ConnectorId} - Database connection has been closed",
                    Id
                );
        }
    }
}
