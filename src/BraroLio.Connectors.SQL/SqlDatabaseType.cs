/*
 * Enumerates five SQL database engine kinds.
 */
namespace BraroLio.Connectors.SQL
{
    public enum SqlDatabaseType
    {
        /// <summary>
        /// Value zero, so unset fields default to MySql.
        /// </summary>
        MySql,
        PostgreSql,
        SqlServer,
        Oracle,
        Informix
    }
}
