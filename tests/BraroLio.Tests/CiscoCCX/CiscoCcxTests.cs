/*
 * Tests the CCX connector against two nodes. Each node has its own PostgreSQL database seeded from
 * one script with that node's number, and a Python process on one port per node reports the master
 * node named in a JSON file. Prepare runs before the base constructor because its result, a temp
 * config with those ports, is the file the hub starts with. The GetData test rewrites the master
 * and checks that the numbers switch to that node's. The historic test builds a connector straight
 * from the same config.
 */
using System.Diagnostics;
using BraroLio.Connectors.CiscoCCX;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using BraroLio.Tests.Hub;
using BraroLio.Tests.SQL;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraroLio.Tests.CiscoCCX;

/// <summary>
/// The README's Cisco CCX example (stubs/Cloud/ciscoccx-config.json): the CCX stand-in answering
/// isDBMaster for two nodes on free ports, and each node's Informix tables in a database of its
/// own on that node's PostgreSQL (127.0.0.1 and 127.0.0.2), read through the ODBC stand-in.
/// Connector 1 has both nodes, connector 2 no CCX host.
/// </summary>
public class CiscoCcxFixture : HubFixture, IDisposable
{
    public static readonly string Database = SqlDatabases.NewName("ccx");
    /// <summary>
    /// Unique temp path that the process is given on its command line. SetMaster rewrites it.
    /// </summary>
    private static readonly string NodesFile = Path.Combine(Path.GetTempPath(), $"brarolio-ccx-{Guid.NewGuid():N}.json");
    /// <summary>
    /// One free port per node, written into both the nodes file and the connector config.
    /// </summary>
    private static readonly int[] Ports = [HubFixture.FreePort(), HubFixture.FreePort()];
    private static Process _standIn;
    public static JArray Config;

    public CiscoCcxFixture() : base(Prepare())
    {
        // Waits until connector 2's message no longer mentions "retrieved", which means the hub
        // has created it.
        WaitUntil(() => !Command("ConnectConnector", 2)["ErrorMessage"].Value<string>().Contains("retrieved"), "the CCX connectors");
    }

    private static string Prepare()
    {
        // -v node=N passes the node number to the seed script, so the counts differ per node (10 *
        // node + 4, 20 * node + 10).
        for (var node = 1; node <= 2; node++)
            SqlDatabases.CreatePostgres($"127.0.0.{node}", Database, SqlDatabases.Seed("stubs/CiscoCCX/informix.sql"), $"-v node={node}");

        // The nodes file has to exist, with ccx1 as master, before the process is started with its
        // path.
        SetMaster("ccx1");
        _standIn = Process.Start(new ProcessStartInfo("python3", $"{SqlDatabases.Seed("stubs/CiscoCCX/ccx_standin.py")} {NodesFile}") { RedirectStandardOutput = true });
        // Blocks until the process has written two lines, so the hub is not built before then.
        _standIn.StandardOutput.ReadLine();
        _standIn.StandardOutput.ReadLine();

        Config = SqlDatabases.Config("ciscoccx-config.json", Database);
        // Points each node's host at that node's port on the process.
        Config[0]["Properties"]["ccx1-host"] = $"127.0.0.1:{Ports[0]}";
        Config[0]["Properties"]["ccx2-host"] = $"127.0.0.1:{Ports[1]}";
        return SqlDatabases.WriteTemp(Config);
    }

    public static void SetMaster(string node) =>
        File.WriteAllText(NodesFile, new JObject { ["master"] = node, ["nodes"] = new JObject { ["ccx1"] = Ports[0], ["ccx2"] = Ports[1] } }.ToString());

    /// <summary>
    /// new hides the base Dispose. Because the class declares IDisposable again, disposing the
    /// fixture through that interface runs this method, which calls the base and then cleans up the
    /// process and both databases.
    /// </summary>
    public new void Dispose()
    {
        base.Dispose();
        _standIn?.Kill();
        for (var node = 1; node <= 2; node++)
            SqlDatabases.DropPostgres($"127.0.0.{node}", Database);
    }
}

public class CiscoCcxTests : IClassFixture<CiscoCcxFixture>
{
    private readonly CiscoCcxFixture _hub;

    public CiscoCcxTests(CiscoCcxFixture hub)
    {
        _hub = hub;
    }

    private double LoggedIn(int structureId)
    {
        var result = _hub.Command("GetData", new { ConnectorId = 1, ConnectorDataStructureId = structureId });
        Assert.Equal(0, result["ResultCode"].Value<int>());
        // Structure 21 has the count in column 1, the other structures in column 2.
        return result["Data"]["Rows"][0][structureId == 21 ? 1 : 2].Value<double>();
    }

    [Fact]
    public void Connect_is_true_with_a_ccx_host_and_false_without_one()
    {
        Assert.True(_hub.Command("ConnectConnector", 1)["Connected"].Value<bool>());

        var result = _hub.Command("ConnectConnector", 2);
        Assert.False(result["Connected"].Value<bool>());
        Assert.Equal("CiscoCCX 2 - No CCX Server host provided", result["ErrorMessage"].Value<string>());
    }

    [Fact]
    public void GetData_reads_the_master_nodes_tables_and_follows_the_master_when_it_changes()
    {
        _hub.Command("ConnectConnector", 1);
        try
        {
            // Each node's counts carry its number: Sales has 10 * node + 4 agents logged in, the
            // ICD overall row 20 * node + 10.
            Assert.Equal(14, LoggedIn(21));
            CiscoCcxFixture.SetMaster("ccx2");
            Assert.Equal(24, LoggedIn(21));
            // With ccx2 as master: 10 * 2 + 4 = 24 for Sales and 20 * 2 + 10 = 50 for the ICD row.
            // Back on ccx1 they are 14 and 30.
            Assert.Equal(50, LoggedIn(22));
            CiscoCcxFixture.SetMaster("ccx1");
            Assert.Equal(14, LoggedIn(21));
            Assert.Equal(30, LoggedIn(22));
        }
        finally
        {
            // Puts ccx1 back even after a failure, because the nodes file is shared with the
            // class's other test.
            CiscoCcxFixture.SetMaster("ccx1");
        }
    }

    [Fact]
    public async Task RetrieveHistoricData_runs_a_function_on_the_master_nodes_database()
    {
        // Built from connector 1's config entry with a new memory cache, bypassing the hub.
        var connector = new CiscoCCXConnector(SqlDatabases.Connector(CiscoCcxFixture.Config, 1), NullLogger<BaseConnector>.Instance,
            new MemoryCache(new MemoryCacheOptions()), new BaseConnectorHelper(null));
        var history = new ConnectorDataStructureDTO
        {
            Id = 23,
            DataStructure = new DataStructure
            {
                Columns =
                [
                    new Column { Id = 61, Name = "Name", OriginalName = "csqname", Type = DataType.Text, PrimaryKey = true },
                    new Column { Id = 62, Name = "Calls handled", OriginalName = "callshandled", Type = DataType.Number },
                    new Column { Id = 63, Name = "Calls abandoned", OriginalName = "callsabandoned", Type = DataType.Number }
                ]
            }
        };
        await connector.Connect();

        var result = await connector.RetrieveHistoricData(history, "csq_history", new() { ["day"] = "2026-12-01" });

        Assert.Equal(GetDataResultCode.Success, result.ResultCode);
        // Each row's values joined by spaces: name, calls handled, calls abandoned.
        Assert.Equal(["Sales 25 3", "Support 47 4"], result.Data.Rows.Cast<System.Data.DataRow>().Select(row => string.Join(" ", row.ItemArray)));
    }
}
