/*
 * Runs the SQL connector's jobs directly against real MariaDB and PostgreSQL databases, with no
 * hub in between. SqlExampleDatabases is an xUnit class fixture: it creates one database with the
 * same new name on each server from the seed files, loads the example config with that name set
 * in, and drops both databases when the test class is done. Each test builds its connector from
 * that config through SqlDatabases, calls one job, and then checks the outcome by querying the
 * database with the server's command-line client. All tests share the same two databases, so a
 * change one test makes is still there for the tests that run after it.
 */
using System.Data;
using System.Data.Common;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraroLio.Tests.SQL;

/// <summary>
/// A database of its own on MariaDB and on PostgreSQL, seeded from the README's files.
/// </summary>
public class SqlExampleDatabases : IDisposable
{
    /// <summary>
    /// NewName gives a GUID-based name, so each fixture instance works in a database that no other
    /// run uses.
    /// </summary>
    public readonly string Database = SqlDatabases.NewName("example");
    public readonly JArray Config;

    public SqlExampleDatabases()
    {
        // Both servers get the same database name, so Config can write that single name into every
        // connector of the config.
        SqlDatabases.CreateMariaDb(Database, SqlDatabases.Seed("src/BraroLio.Connectors.SQL/example/mariadb.sql"));
        SqlDatabases.CreatePostgres("127.0.0.1", Database, SqlDatabases.Seed("src/BraroLio.Connectors.SQL/example/postgres.sql"));
        Config = SqlDatabases.Config("sql-config.json", Database);
    }

    /// <summary>
    /// Both drops are issued whatever the tests' outcome; the PostgreSQL drop is forced, so it also
    /// goes through while sessions on the database are still open.
    /// </summary>
    public void Dispose()
    {
        SqlDatabases.DropMariaDb(Database);
        SqlDatabases.DropPostgres("127.0.0.1", Database);
    }
}

/// <summary>
/// The jobs the hub has no command for, run on the connector as the README's example does:
/// DeleteData on connector 1 (MariaDB) and GetFiles on 2 (PostgreSQL) of the example config, and
/// UpsertDataTable and DeleteDataRaw.
/// </summary>
public class SqlConnectorTests : IClassFixture<SqlExampleDatabases>
{
    private readonly SqlExampleDatabases _databases;

    /// <summary>
    /// xUnit creates one SqlExampleDatabases for the whole class and passes that same instance to
    /// every test.
    /// </summary>
    public SqlConnectorTests(SqlExampleDatabases databases)
    {
        _databases = databases;
    }

    [Fact]
    public async Task DeleteData_deletes_the_rows_with_the_given_keys_children_first()
    {
        // Connector 1 is the MariaDB connector; its first structure is keyed by col_1, which the
        // delete below sets to 3.
        var connectorData = SqlDatabases.Connector(_databases.Config, 1);
        var connector = SqlDatabases.SqlConnector(connectorData);

        // agents.queue_id references queues.id: the queue can only go once its agents are gone.
        var deleted = await connector.DeleteData(connectorData.ConnectorDataStructures[0], [new() { ["col_1"] = 3 }]);

        Assert.True(deleted);
        // mariadb -N -B prints one id per line with no header, so joining the lines with spaces
        // gives one string to compare.
        Assert.Equal("1 2 4 5", string.Join(" ", SqlDatabases.Query("mariadb", "127.0.0.1", _databases.Database, "SELECT id FROM queues ORDER BY id").Split('\n')));
        Assert.Equal("1 2 3", string.Join(" ", SqlDatabases.Query("mariadb", "127.0.0.1", _databases.Database, "SELECT id FROM agents ORDER BY id").Split('\n')));
    }

    [Fact]
    public async Task GetFiles_gives_the_content_and_name_of_each_file_asked_for()
    {
        // Connector 2 is the PostgreSQL connector; its second structure has a child column col_13
        // whose table holds the file column col_16, keyed by col_14.
        var connectorData = SqlDatabases.Connector(_databases.Config, 2);
        var connector = SqlDatabases.SqlConnector(connectorData);
        // A mapping names the file column as parent.child column ids and gives the child row's
        // key; here keys 2 and 1 are asked for.
        FileColumnMapping[] mappings =
        [
            new() { Column = "col_13.col_16", PrimaryKey = new Dictionary<string, object> { ["col_14"] = 2 } },
            new() { Column = "col_13.col_16", PrimaryKey = new Dictionary<string, object> { ["col_14"] = 1 } }
        ];

        var files = await connector.GetFiles(connectorData.ConnectorDataStructures[1], mappings);

        // The names are sorted before comparing, so the check does not depend on the order the
        // files come back in.
        Assert.Equal(["sales.txt", "support.txt"], files.Select(file => file.Name).Order());
        Assert.Equal("Support rota", System.Text.Encoding.UTF8.GetString(files.Single(file => file.Name == "support.txt").Data));
    }

    [Fact]
    public async Task GetFiles_reads_a_file_column_of_the_root_table()
    {
        var connectorData = SqlDatabases.Connector(_databases.Config, 2);
        var connector = SqlDatabases.SqlConnector(connectorData);
        // The attachments table as a structure of its own: its file column is given without a dot.
        var attachments = new ConnectorDataStructureDTO
        {
            Id = 14,
            Properties = new() { ["table"] = "attachments" },
            DataStructure = connectorData.ConnectorDataStructures[1].DataStructure.Columns[2].ChildDataStructure
        };

        // The file column is given without a parent prefix, so it is read from the structure's own
        // table, and the single key 1 gives exactly one file.
        var files = await connector.GetFiles(attachments, [new() { Column = "col_16", PrimaryKey = new Dictionary<string, object> { ["col_14"] = 1 } }]);

        var file = Assert.Single(files);
        Assert.Equal("sales.txt", file.Name);
        Assert.Equal("Sales handbook", System.Text.Encoding.UTF8.GetString(file.Data));
    }

    /// <summary>
    /// Runs once on the MariaDB connector and once on the PostgreSQL one; client picks the
    /// command-line tool that checks that connector's server.
    /// </summary>
    [Theory]
    [InlineData(1, "mariadb")]
    [InlineData(2, "psql")]
    public async Task UpsertDataTable_updates_the_rows_there_and_inserts_the_others(int connectorId, string client)
    {
        var connectorData = SqlDatabases.Connector(_databases.Config, connectorId);
        var connector = SqlDatabases.SqlConnector(connectorData);
        // The table has no IF NOT EXISTS, so each case must run on its own server; the existing
        // row (1, english) is the one the upsert should keep.
        SqlDatabases.Query(client, "127.0.0.1", _databases.Database,
            "CREATE TABLE queue_skills (queue_id INT, skill VARCHAR(20), PRIMARY KEY (queue_id, skill)); INSERT INTO queue_skills VALUES (1, 'english')");
        var structure = connectorData.ConnectorDataStructures[0];
        // GetDefaultTable gives an empty table shaped after the structure; the row's values follow
        // its column order: id 2, name, waiting 9, opened, and a zero longest wait.
        var queues = new BaseConnectorHelper(null).GetDefaultTable(structure);
        queues.Rows.Add(2.0, "Support", 9.0, new DateTime(2026, 12, 2, 9, 30, 0), TimeSpan.Zero);
        // A table of key columns only: a row that is there stays, the other is added.
        Column[] skillColumns =
        [
            new() { Id = 31, OriginalName = "queue_id", Type = DataType.Number, PrimaryKey = true },
            new() { Id = 32, OriginalName = "skill", Type = DataType.Text, PrimaryKey = true }
        ];
        // The column names are col_ plus the column Ids 31 and 32, which is how UpsertDataTable
        // matches table columns to skillColumns.
        var skills = new DataTable();
        skills.Columns.Add("col_31", typeof(double));
        skills.Columns.Add("col_32", typeof(string));
        skills.Rows.Add(1.0, "english");
        skills.Rows.Add(1.0, "dutch");

        // The DataStructure-typed column, the agents child, is left out, so only the queues
        // table's own columns are upserted.
        var queuesResult = await connector.UpsertDataTable(queues, structure.DataStructure.Columns.Where(c => c.Type != DataType.DataStructure), "queues");
        var skillsResult = await connector.UpsertDataTable(skills, skillColumns, "queue_skills");

        Assert.Equal(InsertDataResultCode.Success, queuesResult.ResultCode);
        Assert.Equal(InsertDataResultCode.Success, skillsResult.ResultCode);
        // mariadb separates fields with a tab and psql -At with '|'; both become a space so one
        // expected string fits either client.
        Assert.Equal("Support 9", SqlDatabases.Query(client, "127.0.0.1", _databases.Database, "SELECT name, waiting FROM queues WHERE id = 2").Replace('\t', ' ').Replace('|', ' '));
        // english is listed once and dutch has been added, so the existing key row was not
        // inserted a second time.
        Assert.Equal("dutch english", string.Join(" ", SqlDatabases.Query(client, "127.0.0.1", _databases.Database, "SELECT skill FROM queue_skills ORDER BY skill").Split('\n')));
    }

    [Fact]
    public async Task A_failed_delete_gives_its_connection_back()
    {
        // Connector 2 again, so the connections checked below are PostgreSQL ones that
        // pg_stat_activity can count.
        var connectorData = SqlDatabases.Connector(_databases.Config, 2);
        var connector = SqlDatabases.SqlConnector(connectorData);
        // The structure borrows the queues columns but points at a table the database does not
        // have.
        var closedQueues = new ConnectorDataStructureDTO
        {
            Id = 11,
            Properties = new() { ["table"] = "closed_queues" },
            DataStructure = connectorData.ConnectorDataStructures[0].DataStructure
        };

        // Agents still refer to queue 1, and there is no table closed_queues.
        await Assert.ThrowsAnyAsync<DbException>(() => connector.DeleteDataRaw("DELETE FROM queues WHERE id = 1"));
        // A table that does not exist makes the delete throw a database error rather than return
        // false.
        await Assert.ThrowsAnyAsync<DbException>(() => connector.DeleteData(closedQueues, [new() { ["col_1"] = 1 }]));
        // With the table property null, DeleteData returns false instead of throwing.
        closedQueues.Properties["table"] = null;
        Assert.False(await connector.DeleteData(closedQueues, [new() { ["col_1"] = 1 }]));

        // Closed connections wait in the pool, which this empties; one still open stays.
        Npgsql.NpgsqlConnection.ClearAllPools();
        // A server process ends a moment after its connection closes.
        var open = OpenConnections();
        // Polls up to 50 times with 100 ms between polls, about five seconds in all; the count
        // comes back as text, so it is compared with "0".
        for (var i = 0; i < 50 && open != "0"; i++)
        {
            await Task.Delay(100);
            open = OpenConnections();
        }
        // A nonzero count here means one of the failing calls above kept its connection open.
        Assert.Equal("0", open);
    }

    /// <summary>
    /// Counts the sessions on this test database, leaving out psql's own session that runs the
    /// query.
    /// </summary>
    private string OpenConnections() => SqlDatabases.Query("psql", "127.0.0.1", _databases.Database,
        "SELECT count(*) FROM pg_stat_activity WHERE datname = current_database() AND pid <> pg_backend_pid()");
}
