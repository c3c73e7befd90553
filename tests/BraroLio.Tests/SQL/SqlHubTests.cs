using BraroLio.Tests.Hub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraroLio.Tests.SQL;

/// <summary>
/// The README's SQL example (stubs/Cloud/sql-config.json) in databases of its own: connector 1 on
/// MariaDB, 2 on PostgreSQL, 3 through the ODBC stand-in (databaseType 4), 4 with a wrong password
/// and 5 without one.
/// </summary>
public class SqlHubFixture : HubFixture, IDisposable
{
    public static readonly string Database = SqlDatabases.NewName("hub");

    public SqlHubFixture() : base(Prepare())
    {
        // The hub adds the fetched connectors one after another, the last one here being 5.
        WaitUntil(() => !Command("ConnectConnector", 5)["ErrorMessage"].Value<string>().Contains("retrieved"), "the SQL connectors");
    }

    private static string Prepare()
    {
        SqlDatabases.CreateMariaDb(Database, SqlDatabases.Seed("005_BraroLioConnectorsSQL/example/mariadb.sql"));
        SqlDatabases.CreatePostgres("127.0.0.1", Database, SqlDatabases.Seed("005_BraroLioConnectorsSQL/example/postgres.sql"));
        return SqlDatabases.WriteTemp(SqlDatabases.Config("sql-config.json", Database));
    }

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

    private JToken GetData(int connectorId, object queryParameters = null, int? pageIndex = null, int? pageAmount = null) =>
        _hub.Command("GetData", new { ConnectorId = connectorId, ConnectorDataStructureId = 11, QueryParameters = queryParameters, PageIndex = pageIndex, PageAmount = pageAmount });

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
        var page = GetData(connectorId, pageIndex: 1, pageAmount: 2);

        Assert.Equal(0, page["ResultCode"].Value<int>());
        Assert.Equal(new[] { 3.0, 4.0 }, Ids(page));
        Assert.Equal(5, page["TotalAvailableRecords"].Value<int>());
        var billing = page["Data"]["Rows"][0];
        Assert.Equal("Billing", billing[1].Value<string>());
        Assert.Equal("00:05:10", billing[4].Value<string>());
        Assert.Equal(new[] { "Dirk", "Eva" }, billing[5]["Rows"].Select(agent => agent[2].Value<string>()).Order());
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
        var filter = new[] { new { ColumnId = column, Type = type, Data = data.Split('|') } };

        var result = GetData(1, filter, 0, 10);

        Assert.Equal(ids, Ids(result));
        Assert.Equal(ids.Length, result["TotalAvailableRecords"].Value<int>());
    }

    [Fact]
    public void GetData_reads_through_odbc_with_the_stand_in_driver()
    {
        var result = GetData(3);

        Assert.Equal(0, result["ResultCode"].Value<int>());
        Assert.Equal(new[] { 1.0, 2.0, 3.0, 4.0, 5.0 }, Ids(result));
        Assert.Equal(5, result["TotalAvailableRecords"].Value<int>());
        var sales = result["Data"]["Rows"][0];
        Assert.Equal("00:01:30", sales[4].Value<string>());
        Assert.Equal(new[] { "Anna", "Ben" }, sales[5]["Rows"].Select(agent => agent[2].Value<string>()).Order());
    }
}
