/*
 * Checks a property dictionary for the keys a database type needs and builds an unopened provider
 * connection from it. ContainsAllNeededProperties checks every key that GetConnection reads
 * through the indexer for that type. Calling it first therefore avoids a KeyNotFoundException.
 * GetConnection puts the values into a provider-specific connection string and returns the
 * provider object typed as DbConnection.
 */
using MySql.Data.MySqlClient;
using Npgsql;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Data.Odbc;
using Oracle.ManagedDataAccess.Client;

namespace BraroLio.Connectors.SQL.Helpers
{
    public static class SqlConnectionHelpers
    {
        /// <summary>
        /// Returns false at the first missing key. Every type needs databaseType, host, database,
        /// username and password. Informix also needs server. SQL Server needs transport, and needs
        /// port unless transport is "namedPipe". Every other type needs port.
        /// </summary>
        public static bool ContainsAllNeededProperties(SqlDatabaseType databaseType, Dictionary<string, object> properties)
        {
            if(!properties.ContainsKey("databaseType") ||
                !properties.ContainsKey("host") ||
                !properties.ContainsKey("database") ||
                !properties.ContainsKey("username") ||
                !properties.ContainsKey("password"))
            {
                return false;
            }

            if (databaseType == SqlDatabaseType.Informix && !properties.ContainsKey("server"))
            {
                return false;
            }

            if (databaseType == SqlDatabaseType.SqlServer)
            {
                if(!properties.ContainsKey("transport"))
                {
                    return false;
                }

                // Example: transport "tcp" with no port fails, while "namedPipe" with no port
                // passes, because the named-pipe string never reads port.
                if (properties["transport"].ToString() != "namedPipe" && !properties.ContainsKey("port"))
                {
                    return false;
                }
            }
            else if (!properties.ContainsKey("port"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The returned connection is not opened; the caller must open and dispose it.
        /// </summary>
        public static DbConnection GetConnection(SqlDatabaseType databaseType, Dictionary<string, object> properties)
        {
            string connectionString = "";
            DbConnection connection;

            switch (databaseType)
            {
                case SqlDatabaseType.MySql:
                    connectionString = $"Server = {properties["host"]}; Port = {properties["port"]}; Database = {properties["database"]}; Uid = {properties["username"]}; Pwd = {properties["password"]};";
                    connection = new MySqlConnection(connectionString);
                    break;
                case SqlDatabaseType.PostgreSql:
                    connectionString = $"Host={properties["host"]};Port={properties["port"]};Username={properties["username"]};Password={properties["password"]};Database={properties["database"]}";
                    connection = new NpgsqlConnection(connectionString);
                    break;
                case SqlDatabaseType.Oracle:
                    // The data source uses the host:port/service form, so database is read as the
                    // service name.
                    connectionString = $"User Id={properties["username"]};Password={properties["password"]};Data Source={properties["host"]}:{properties["port"]}/{properties["database"]}";
                    connection = new OracleConnection(connectionString);
                    break;
                case SqlDatabaseType.Informix:
                    // Doubled braces give literal braces in the interpolated string, so the driver
                    // name reaches ODBC wrapped in braces.
                    connectionString = $"Driver={{IBM INFORMIX ODBC DRIVER (64-bit)}};Host={properties["host"]};Server={properties["server"]};Service={properties["port"]};Uid={properties["username"]};Pwd={properties["password"]};Protocol=onsoctcp;Database={properties["database"]};DB_LOCALE=en_US.57372;DELIMIDENT=Y";
                    connection = new OdbcConnection(connectionString);
                    break;
                // Any type not matched above, SqlServer included, gets a SQL Server connection.
                default:
                    // Transport is checked with ContainsKey here because this method does not
                    // require prior validation.
                    if(properties.ContainsKey("transport") && properties["transport"].ToString() == "namedPipe")
                    {
                        connectionString = $"Server={properties["host"]};Initial Catalog={properties["database"]};User Id={properties["username"]};Password={properties["password"]};";
                    }
                    else
                    {
                        // Example: host "db1" and port 1433 give "Server=tcp:db1,1433".
                        connectionString = $"Server=tcp:{properties["host"]},{properties["port"]};Initial Catalog={properties["database"]};User Id={properties["username"]};Password={properties["password"]};";
                    }

                    // The flag is appended only when the value's string parses as true, such as
                    // "true" or "True". Values like "yes", "1" or a missing key leave it out.
                    if(properties.ContainsKey("trustServerCertificate") && bool.TryParse(properties["trustServerCertificate"].ToString(), out bool trustServerCertificate) && trustServerCertificate)
                    {
                        connectionString += "TrustServerCertificate=true;";
                    }

                    connection = new SqlConnection(connectionString);
                    break;
            }

            return connection;
        }
    }
}
