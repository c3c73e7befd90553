/*
 * Checks the SQL text and bound values that SqlQueryBuilder writes, with no database involved.
 * Each test feeds one builder call the queues structure of connector 2 from the example config.
 * The tests cover identifier quoting and placeholder style per SqlDatabaseType, the condition each
 * filter type writes, the subquery that picks a page of root keys, and the key-based select a
 * delete starts from. Bound values are compared as invariant-culture strings joined with '|'.
 */
using System.Data.Common;
using System.Globalization;
using BraroLio.Connectors.SQL;
using BraroLio.Connectors.SQL.Helpers;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Models.DTOs;
using Newtonsoft.Json;
using Xunit;

namespace BraroLio.Tests.SQL;

/// <summary>
/// The SQL the builder writes for the README's Queues structure (queues with agents joined as a
/// child table): quoting and placeholders per database type, each filter, paging, the key
/// selection a delete starts from.
/// </summary>
public class SqlQueryBuilderTests
{
    /// <summary>
    /// Only the structure is returned, so the database name written into the config plays no part
    /// here.
    /// </summary>
    private static ConnectorDataStructureDTO Queues() =>
        SqlDatabases.Connector(SqlDatabases.Config("sql-config.json", "example"), 2).ConnectorDataStructures[0];

    /// <summary>
    /// InvariantCulture makes numbers and dates print the same way on every machine.
    /// </summary>
    private static string Values(DbCommand command) =>
        string.Join("|", command.Parameters.Cast<DbParameter>().Select(p => Convert.ToString(p.Value, CultureInfo.InvariantCulture)));

    [Theory]
    [InlineData(SqlDatabaseType.MySql, "DELETE FROM `app`.`queues` WHERE (`app`.`queues`.`id` = ?)")]
    [InlineData(SqlDatabaseType.PostgreSql, "DELETE FROM \"app\".\"queues\" WHERE (\"app\".\"queues\".\"id\" = @param1)")]
    [InlineData(SqlDatabaseType.SqlServer, "DELETE FROM [app].[queues] WHERE ([app].[queues].[id] = @param1)")]
    [InlineData(SqlDatabaseType.Oracle, "DELETE FROM \"app\".\"queues\" WHERE (\"app\".\"queues\".\"id\" = ?)")]
    [InlineData(SqlDatabaseType.Informix, "DELETE FROM \"app\".\"queues\" WHERE (\"app\".\"queues\".\"id\" = ?)")]
    public void Names_are_quoted_and_values_bound_as_the_database_type_wants(SqlDatabaseType type, string sql)
    {
        // Columns[0] is the id column; "app" given to the builder becomes the schema before each
        // table name.
        var id = Queues().DataStructure.Columns[0];

        var command = new SqlQueryBuilder(type, "app").CreateDeleteSqlQuery("queues", new() { [id] = 3 });

        Assert.Equal(sql, command.CommandText);
        // The int key 3 is bound as the double 3.0; MySql, Oracle and Informix use positional ?,
        // the other two numbered @param names.
        Assert.Equal(3.0, command.Parameters[0].Value);
    }

    [Theory]
    [InlineData(SqlDatabaseType.PostgreSql, "equals", "col_2", "a|b", " WHERE ( LOWER(\"queues\".\"name\") LIKE LOWER(@param1) OR LOWER(\"queues\".\"name\") LIKE LOWER(@param2) ) ORDER BY", "a|b")]
    [InlineData(SqlDatabaseType.PostgreSql, "equals", "col_3", "4", " WHERE ( \"queues\".\"waiting\" = @param1 ) ORDER BY", "4")]
    [InlineData(SqlDatabaseType.PostgreSql, "notEquals", "col_2", "a", " WHERE LOWER(\"queues\".\"name\") NOT LIKE LOWER(@param1) ORDER BY", "a")]
    [InlineData(SqlDatabaseType.PostgreSql, "greaterThan", "col_3", "4", " WHERE \"queues\".\"waiting\" >= @param1 ORDER BY", "4")]
    [InlineData(SqlDatabaseType.PostgreSql, "lessThan", "col_4", "2026-12-02", " WHERE \"queues\".\"opened\" <= @param1 ORDER BY", "12/02/2026 00:00:00")]
    [InlineData(SqlDatabaseType.PostgreSql, "inBetween", "col_3", "1|5", " WHERE \"queues\".\"waiting\" BETWEEN @param1 AND @param2 ORDER BY", "1|5")]
    [InlineData(SqlDatabaseType.PostgreSql, "inBetween", "col_3", "1|", " WHERE \"queues\".\"waiting\" >= @param1 ORDER BY", "1")]
    [InlineData(SqlDatabaseType.PostgreSql, "inBetween", "col_3", "|5", " WHERE \"queues\".\"waiting\" <= @param1 ORDER BY", "5")]
    [InlineData(SqlDatabaseType.PostgreSql, "contains", "col_2", "Ale", " WHERE LOWER(\"queues\".\"name\") LIKE LOWER(@param1) ORDER BY", "%Ale%")]
    [InlineData(SqlDatabaseType.PostgreSql, "contains", "col_3", "2", " WHERE CAST(\"queues\".\"waiting\" as Text) LIKE @param1 ORDER BY", "%2%")]
    [InlineData(SqlDatabaseType.MySql, "contains", "col_3", "2", " WHERE CAST(`queues`.`waiting` as CHAR) LIKE ? ORDER BY", "%2%")]
    [InlineData(SqlDatabaseType.PostgreSql, "equals", "col_6.col_9", "eva", " WHERE ( LOWER(\"agents\".\"name\") LIKE LOWER(@param1) ) ORDER BY", "eva")]
    public void Each_filter_type_writes_its_condition(SqlDatabaseType type, string filter, string column, string data, string where, string values)
    {
        // The filter goes through JSON so the Type string becomes a QueryParameterType the way a
        // request's would; equals on text uses LOWER and LIKE, on numbers =, greaterThan and
        // lessThan write >= and <=, an empty inBetween bound leaves one side, and contains wraps
        // the value in %.
        var parameter = JsonConvert.DeserializeObject<QueryParameterDTO>(JsonConvert.SerializeObject(new { ColumnId = column, Type = filter, Data = data.Split('|') }));

        // No page is given, and the column order the builder reports is discarded.
        var command = new SqlQueryBuilder(type).CreateGetDataSqlQuery(Queues(), "queues", out _, [], [parameter]);

        Assert.Contains(where, command.CommandText);
        Assert.Equal(values, Values(command));
    }

    /// <summary>
    /// Root columns come first, then the child's; the LEFT JOIN keeps queues that have no agents.
    /// </summary>
    private const string Select = "SELECT \"queues\".\"id\", \"queues\".\"name\", \"queues\".\"waiting\", \"queues\".\"opened\", \"queues\".\"longest_wait\", \"agents\".\"id\", \"agents\".\"queue_id\", \"agents\".\"name\" FROM \"queues\" LEFT JOIN \"agents\" ON \"agents\".\"queue_id\" = \"queues\".\"id\"";

    [Theory]
    [InlineData(SqlDatabaseType.PostgreSql, Select + " WHERE (\"queues\".\"id\") IN (SELECT DISTINCT \"queues\".\"id\" FROM \"queues\" LEFT JOIN \"agents\" ON \"agents\".\"queue_id\" = \"queues\".\"id\" WHERE \"queues\".\"waiting\" >= @param1 ORDER BY \"queues\".\"id\" OFFSET 10 LIMIT 5) ORDER BY \"queues\".\"id\"")]
    [InlineData(SqlDatabaseType.MySql, " WHERE (`queues`.`id`) IN (SELECT * FROM (SELECT DISTINCT `queues`.`id` FROM `queues` LEFT JOIN `agents` ON `agents`.`queue_id` = `queues`.`id` WHERE `queues`.`waiting` >= ? ORDER BY `queues`.`id` LIMIT 5 OFFSET 10) AS P) ORDER BY `queues`.`id`")]
    [InlineData(SqlDatabaseType.SqlServer, " WHERE [queues].[waiting] >= @param1 ORDER BY ([queues].[id]) OFFSET 10 ROWS FETCH NEXT 5 ROWS ONLY) ORDER BY ([queues].[id])")]
    [InlineData(SqlDatabaseType.Informix, Select + " ORDER BY (\"queues\".\"id\")")]
    public void Paging_selects_a_page_of_root_keys_in_the_database_types_syntax(SqlDatabaseType type, string sql)
    {
        var parameter = new QueryParameterDTO { ColumnId = "col_3", Type = QueryParameterType.GreaterThan, Data = ["4"] };

        // Page index 2 with 5 rows a page gives OFFSET 10 and 5 rows; the keys are picked with
        // DISTINCT in a subquery, so a page counts queues, not joined rows. For MySql the subquery
        // is wrapped in SELECT * FROM (...) AS P, because MySQL does not allow LIMIT directly in
        // an IN subquery. For Informix the expected text ends with no filter and no page at all.
        var command = new SqlQueryBuilder(type).CreateGetDataSqlQuery(Queues(), "queues", out _, [], [parameter], 2, 5);

        // EndsWith checks only the tail, which is all that some of the expected strings give.
        Assert.EndsWith(sql, command.CommandText);
    }

    [Fact]
    public void A_delete_first_selects_the_rows_of_every_given_root_key_with_their_children()
    {
        // Each key becomes its own equality condition, joined with OR; columnOrder lists the
        // result columns in order, child ones as parent.child.
        var command = new SqlQueryBuilder(SqlDatabaseType.PostgreSql).CreateGetDataForDeleteSqlQuery(Queues(), "queues", out var columnOrder, [],
            [new() { ["col_1"] = 3 }, new() { ["col_1"] = 4 }]);

        Assert.Equal(Select + " WHERE (\"queues\".\"id\" = @param1) OR (\"queues\".\"id\" = @param2)", command.CommandText);
        Assert.Equal(["col_1", "col_2", "col_3", "col_4", "col_5", "col_6.col_7", "col_6.col_8", "col_6.col_9"], columnOrder.Keys);
    }
}
