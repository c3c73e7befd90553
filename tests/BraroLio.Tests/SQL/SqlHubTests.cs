/*
 * Runs the example SQL config through a running hub. SqlHubFixture seeds one database on MariaDB
 * and one on PostgreSQL, adds the queue_tags table with array columns, and gives connector 2 two
 * more structures: a copy of the queues structure with no key and no child (13), and a structure
 * of list columns (14). The config is then written to a temporary file whose path goes to the hub
 * fixture, and the constructor waits until the hub has taken in connector 5. SqlHubTests sends
 * ConnectConnector and GetData commands through that shared fixture and checks the JSON replies:
 * connection results, paging, each filter type, list columns and the ODBC path.
 */
using BraroLio.Tests.Hub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraroLio.Tests.SQL;

/// <summary>
/// The README's SQL example (stubs/Cloud/sql-config.json) in databases of its own: connector 1 on
/// MariaDB, 2 on PostgreSQL, 3 through the ODBC stand-in (databaseType 4), 4 with a wrong password
/// and 5 without one. Connector 2 also has the queues without a primary key or agents (13) and a
/// table of array columns (14).
/// </summary>
public class SqlHubFixture : HubFixture, IDisposable
{
    /// <summary>
    /// Static, because Prepare runs as the base constructor's argument, before any instance field
    /// exists, and Dispose must drop the same name.
    /// </summary>
    public static readonly string Database = SqlDatabases.NewName("hub");

    /// <summary>
    /// Prepare builds the databases and the config file first; its path is the argument the hub
    /// fixture starts with.
    /// </summary>
    public SqlHubFixture() : base(Prepare())
    {
        // The hub adds the fetched connectors one after another, the last one here being 5.
        WaitUntil(() => !Command("ConnectConnector", 5)["ErrorMessage"].Value<string>().Contains("retrieved"), "the SQL connectors");
    }

    private static string Prepare()
    {
        SqlDatabases.CreateMariaDb(Database, SqlDatabases.Seed("src/BraroLio.Connectors.SQL/example/mariadb.sql"));
        SqlDatabases.CreatePostgres("127.0.0.1", Database, SqlDatabases.Seed("src/BraroLio.Connectors.SQL/example/postgres.sql"));
        // Only PostgreSQL gets this table; the text and integer arrays feed the list-column
        // structure 14.
        SqlDatabases.Query("psql", "127.0.0.1", Database,
            "CREATE TABLE queue_tags (queue_id INT PRIMARY KEY, tags TEXT[] NOT NULL, levels INT[] NOT NULL); INSERT INTO queue_tags VALUES (1, '{sales,voice}', '{1,2}')");
        var config = SqlDatabases.Config("sql-config.json", Database);
        var structures = (JArray)config.First(connector => connector["Id"].Value<int>() == 2)["ConnectorDataStructures"];
        // DeepClone keeps the edits below from changing structure 0 itself.
        var unkeyed = structures[0].DeepClone();
        unkeyed["Id"] = 13;
        // Removing the last column takes away the agents child, and clearing every PrimaryKey flag
        // leaves a structure with no key at all.
        unkeyed["DataStructure"]["Columns"].Last.Remove();
        foreach (var column in unkeyed["DataStructure"]["Columns"])
            column["PrimaryKey"] = false;
        structures.Add(unkeyed);
        // Columns 21 to 23 become col_21 to col_23 in replies; tags and levels are marked IsList
        // for the array columns.
        structures.Add(JToken.Parse("""
            {"Id": 14, "Type": 1, "Properties": {"table": "queue_tags"}, "DataStructure": {"Id": 105, "Columns": [
                {"Id": 21, "OriginalName": "queue_id", "Type": "Number", "PrimaryKey": true},
                {"Id": 22, "OriginalName": "tags", "Type": "Text", "IsList": true},
                {"Id": 23, "OriginalName": "levels", "Type": "Number", "IsList": true}]}}
            """));
        return SqlDatabases.WriteTemp(config);
    }

    /// <summary>
    /// new hides the base Dispose, but the class implements IDisposable again, so xUnit's Dispose
    /// call reaches this method: the hub is disposed first, then both databases are dropped.
    /// </summary>
    public new void Dispose()
    {
        base.Dispose();
        SqlDatabases.DropMariaDb(Database);
        SqlDatabases.DropPostgres("127.0.0.1", Database);
    }
}

public class SqlHubTests : IClassFixture<SqlHubFixture>
{
    private readonly SqlHubFixture _hub;

    public SqlHubTests(SqlHubFixture hub)
    {
        _hub = hub;
    }

    /// <summary>
    /// Structure 11 is used unless another id is given; page arguments left null are sent as null.
    /// </summary>
    private JToken GetData(int connectorId, object queryParameters = null, int? pageIndex = null, int? pageAmount = null, int structureId = 11) =>
        _hub.Command("GetData", new { ConnectorId = connectorId, ConnectorDataStructureId = structureId, QueryParameters = queryParameters, PageIndex = pageIndex, PageAmount = pageAmount });

    /// <summary>
    /// Reads each row's first cell, the root key, as a double.
    /// </summary>
    private static double[] Ids(JToken result) => ((JArray)result["Data"]["Rows"]).Select(row => row[0].Value<double>()).ToArray();

    [Fact]
    public void Connect_is_true_with_good_properties_and_false_with_its_message_otherwise()
    {
        Assert.True(_hub.Command("ConnectConnector", 1)["Connected"].Value<bool>());
        Assert.True(_hub.Command("ConnectConnector", 2)["Connected"].Value<bool>());
        Assert.True(_hub.Command("ConnectConnector", 3)["Connected"].Value<bool>());

        var wrongPassword = _hub.Command("ConnectConnector", 4);
        Assert.False(wrongPassword["Connected"].Value<bool>());
        Assert.Equal("Database connection failed", wrongPassword["ErrorMessage"].Value<string>());

        var missing = _hub.Command("ConnectConnector", 5);
        Assert.False(missing["Connected"].Value<bool>());
        Assert.Equal("SQL 5 - SQL connector properties need to be filled in", missing["ErrorMessage"].Value<string>());
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void GetData_pages_root_rows_with_their_children_and_the_total(int connectorId)
    {
        // Page index 1 with 2 rows a page gives the third and fourth root rows, ids 3 and 4, while
        // the total still counts all five root rows.
        var page = GetData(connectorId, pageIndex: 1, pageAmount: 2);

        Assert.Equal(0, page["ResultCode"].Value<int>());
        Assert.Equal(new[] { 3.0, 4.0 }, Ids(page));
        Assert.Equal(5, page["TotalAvailableRecords"].Value<int>());
        var billing = page["Data"]["Rows"][0];
        Assert.Equal("Billing", billing[1].Value<string>());
        // The longest-wait column comes back as an hh:mm:ss string.
        Assert.Equal("00:05:10", billing[4].Value<string>());
        // Cell 5 holds the agents child table, and each agent's third cell is its name.
        Assert.Equal(new[] { "Dirk", "Eva" }, billing[5]["Rows"].Select(agent => agent[2].Value<string>()).Order());
        // The second row on the page has no agents, yet its child table is still there with empty
        // Rows.
        Assert.Empty(page["Data"]["Rows"][1][5]["Rows"]);
    }

    [Theory]
    [InlineData("col_2", "equals", "sales", 1.0)]
    [InlineData("col_2", "notEquals", "sales", 2.0, 3.0, 4.0, 5.0)]
    [InlineData("col_3", "greaterThan", "7", 3.0, 4.0, 5.0)]
    [InlineData("col_4", "lessThan", "2026-12-02T12:00:00", 1.0, 2.0)]
    [InlineData("col_4", "inBetween", "2026-12-02|2026-12-04", 2.0, 3.0)]
    [InlineData("col_2", "contains", "ALE", 1.0, 5.0)]
    [InlineData("col_3", "contains", "2", 3.0, 5.0)]
    [InlineData("col_6.col_9", "equals", "eva", 3.0)]
    public void GetData_filters_a_page_by_each_query_parameter_type(string column, string type, string data, params double[] ids)
    {
        // Data is split on '|', so inBetween gets two bounds; greaterThan "7" also keeps 7,
        // "contains ALE" ignores case, "contains 2" searches the number as text, and col_6.col_9
        // filters on an agent's name but returns the queue row.
        var filter = new[] { new { ColumnId = column, Type = type, Data = data.Split('|') } };

        // Page 0 with 10 rows covers all five queues, so the total must equal the number of
        // matches.
        var result = GetData(1, filter, 0, 10);

        Assert.Equal(ids, Ids(result));
        Assert.Equal(ids.Length, result["TotalAvailableRecords"].Value<int>());
    }

    [Fact]
    public void GetData_filters_a_page_of_a_structure_without_a_primary_key_and_counts_its_rows()
    {
        var filter = new[] { new { ColumnId = "col_3", Type = "greaterThan", Data = new[] { "7" } } };

        // Structure 13 on connector 2 is the copy without key or child; the ids are sorted before
        // comparing, so only which rows come back is checked.
        var result = GetData(2, filter, 0, 10, structureId: 13);

        Assert.Equal(0, result["ResultCode"].Value<int>());
        Assert.Equal(new[] { 3.0, 4.0, 5.0 }, Ids(result).Order());
        Assert.Equal(3, result["TotalAvailableRecords"].Value<int>());
    }

    [Fact]
    public void GetData_reads_array_columns_into_list_columns()
    {
        // Structure 14 reads queue_tags, with no page arguments.
        var result = GetData(2, structureId: 14);

        Assert.Equal(0, result["ResultCode"].Value<int>());
        var row = result["Data"]["Rows"][0];
        // Cell 1 is the tags array and cell 2 the levels array, which come back as JSON lists of
        // strings and of numbers.
        Assert.Equal(new[] { "sales", "voice" }, row[1].Values<string>());
        Assert.Equal(new[] { 1.0, 2.0 }, row[2].Values<double>());
    }

    [Fact]
    public void GetData_reads_through_odbc_with_the_stand_in_driver()
    {
        // Connector 3 goes through ODBC; with no page arguments all five queues come back, each
        // with its agents.
        var result = GetData(3);

        Assert.Equal(0, result["ResultCode"].Value<int>());
        Assert.Equal(new[] { 1.0, 2.0, 3.0, 4.0, 5.0 }, Ids(result));
        Assert.Equal(5, result["TotalAvailableRecords"].Value<int>());
        var sales = result["Data"]["Rows"][0];
        Assert.Equal("00:01:30", sales[4].Value<string>());
        Assert.Equal(new[] { "Anna", "Ben" }, sales[5]["Rows"].Select(agent => agent[2].Value<string>()).Order());
    }
}
