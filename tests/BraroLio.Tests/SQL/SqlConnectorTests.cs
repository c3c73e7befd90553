using BraroLio.Shared.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraroLio.Tests.SQL;

/// <summary>
/// A database of its own on MariaDB and on PostgreSQL, seeded from the README's files.
/// </summary>
public class SqlExampleDatabases : IDisposable
{
    public readonly string Database = SqlDatabases.NewName("example");
    public readonly JArray Config;

    public SqlExampleDatabases()
    {
        SqlDatabases.CreateMariaDb(Database, SqlDatabases.Seed("005_BraroLioConnectorsSQL/example/mariadb.sql"));
        SqlDatabases.CreatePostgres("127.0.0.1", Database, SqlDatabases.Seed("005_BraroLioConnectorsSQL/example/postgres.sql"));
        Config = SqlDatabases.Config("sql-config.json", Database);
    }

    public void Dispose()
    {
        SqlDatabases.DropMariaDb(Database);
        SqlDatabases.DropPostgres("127.0.0.1", Database);
    }
}

/// <summary>
/// The jobs the hub has no command for, run on the connector as the README's example does:
/// DeleteData on connector 1 (MariaDB) and GetFiles on 2 (PostgreSQL) of the example config.
/// </summary>
public class SqlConnectorTests : IClassFixture<SqlExampleDatabases>
{
    private readonly SqlExampleDatabases _databases;

    public SqlConnectorTests(SqlExampleDatabases databases)
    {
        _databases = databases;
    }

    [Fact]
    public async Task DeleteData_deletes_the_rows_with_the_given_keys_children_first()
    {
        var connectorData = SqlDatabases.Connector(_databases.Config, 1);
        var connector = SqlDatabases.SqlConnector(connectorData);

        // agents.queue_id references queues.id: the queue can only go once its agents are gone.
        var deleted = await connector.DeleteData(connectorData.ConnectorDataStructures[0], [new() { ["col_1"] = 3 }]);

        Assert.True(deleted);
        Assert.Equal("1 2 4 5", string.Join(" ", SqlDatabases.Query("mariadb", "127.0.0.1", _databases.Database, "SELECT id FROM queues ORDER BY id").Split('\n')));
        Assert.Equal("1 2 3", string.Join(" ", SqlDatabases.Query("mariadb", "127.0.0.1", _databases.Database, "SELECT id FROM agents ORDER BY id").Split('\n')));
    }

    [Fact]
    public async Task GetFiles_gives_the_content_and_name_of_each_file_asked_for()
    {
        var connectorData = SqlDatabases.Connector(_databases.Config, 2);
        var connector = SqlDatabases.SqlConnector(connectorData);
        FileColumnMapping[] mappings =
        [
            new() { Column = "col_13.col_16", PrimaryKey = new Dictionary<string, object> { ["col_14"] = 2 } },
            new() { Column = "col_13.col_16", PrimaryKey = new Dictionary<string, object> { ["col_14"] = 1 } }
        ];

        var files = await connector.GetFiles(connectorData.ConnectorDataStructures[1], mappings);

        Assert.Equal(["sales.txt", "support.txt"], files.Select(file => file.Name).Order());
        Assert.Equal("Support rota", System.Text.Encoding.UTF8.GetString(files.Single(file => file.Name == "support.txt").Data));
    }
}
