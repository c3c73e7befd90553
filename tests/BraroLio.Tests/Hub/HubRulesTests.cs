/*
 * Calls the hub's classes directly, without a running hub. BaseConnectorHelper builds tables and
 * pages them, ModulesManager and ConnectorTypesManager find connector types in the built Modules
 * folder, ConnectorService runs with a SignalR service that records states, and Startup applies
 * proxy settings. Structure builds a six-column structure with one column per DataType, two of
 * them lists and one a child structure; Filled puts five rows into its default table. The
 * module-based tests read connectors from the hub's build output for the current build
 * configuration.
 */
using System.Data;
using System.Net;
using BraroLio.Modules;
using BraroLio.Shared.BusinessHoursNS;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Models;
using BraroLio.Shared.Querying;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OnPremiseConnectorHub;
using OnPremiseConnectorHub.Services;
using Xunit;

namespace BraroLio.Tests.Hub;

/// <summary>
/// The rules the hub's jobs rest on: the default table, paging, the connector type lookup, the
/// connector registry and the proxy settings.
/// </summary>
public class HubRulesTests
{
    /// <summary>
    /// The Modules folder inside the hub's own build output, for the configuration the tests were
    /// built with.
    /// </summary>
    private static readonly string ModulesFolder = Path.Combine(HubFixture.Root, "src/OnPremiseConnectorHub/bin", HubFixture.Configuration, "net10.0/Modules");

    private static readonly BaseConnectorHelper Helper = new(new Querier(new BusinessHoursOperations()));

    /// <summary>
    /// The connector data structure (id 11) wraps a data structure with id 1. Column 6 points to
    /// child structure 5, which has a single text column, 50.
    /// </summary>
    private static ConnectorDataStructureDTO Structure()
    {
        var child = new DataStructure { Id = 5, Columns = { new Column { Id = 50, Type = DataType.Text } } };
        return new ConnectorDataStructureDTO
        {
            Id = 11,
            DataStructure = new DataStructure
            {
                Id = 1,
                Columns =
                {
                    new Column { Id = 1, Type = DataType.Number, PrimaryKey = true },
                    new Column { Id = 2, Type = DataType.Text },
                    new Column { Id = 3, Type = DataType.Boolean, IsList = true },
                    new Column { Id = 4, Type = DataType.Time },
                    new Column { Id = 5, Type = DataType.DateTime, IsList = true },
                    new Column { Id = 6, Type = DataType.DataStructure, ChildDataStructureId = 5, ChildDataStructure = child }
                }
            }
        };
    }

    /// <summary>
    /// Row i holds i, "row i", a one-item list that is true for even i, i seconds, January i+1 of
    /// 2026, and no child table. Row 2, for example, is (2, "row 2", [true], 00:00:02,
    /// [2026-01-03], null).
    /// </summary>
    private static DataTable Filled()
    {
        var table = Helper.GetDefaultTable(Structure());
        for (var i = 0; i < 5; i++)
            table.Rows.Add(i, $"row {i}", new List<bool> { i % 2 == 0 }, TimeSpan.FromSeconds(i), new List<DateTime> { new(2026, 1, i + 1) }, null);
        return table;
    }

    [Fact]
    public void The_default_table_has_one_typed_column_per_structure_column_keyed_and_named_by_id()
    {
        var table = Helper.GetDefaultTable(Structure());

        // The table takes its name from the connector data structure's id, 11, not from the inner
        // structure's id, 1.
        Assert.Equal("11", table.TableName);
        Assert.Equal(new[] { "col_1", "col_2", "col_3", "col_4", "col_5", "col_6" }, table.Columns.Cast<DataColumn>().Select(x => x.ColumnName));
        // Number maps to double, Text to string, Time to TimeSpan and DataStructure to DataTable;
        // a list column becomes a List of its element type.
        Assert.Equal(new[] { typeof(double), typeof(string), typeof(List<bool>), typeof(TimeSpan), typeof(List<DateTime>), typeof(DataTable) },
            table.Columns.Cast<DataColumn>().Select(x => x.DataType));
        Assert.Equal("col_1", Assert.Single(table.PrimaryKey).ColumnName);
        // A child table gets its columns from the column's ChildDataStructure, named col_50 the
        // same way.
        Assert.Equal("col_50", Helper.GetDefaultChildDataTable(Structure().DataStructure.Columns[5]).Columns[0].ColumnName);
    }

    [Fact]
    public void Paging_takes_a_page_only_when_both_index_and_amount_are_given()
    {
        // With only an index given, no paging is applied and all five rows come back.
        Assert.Equal(5, Helper.ApplyPaging(Filled(), 1).Rows.Count);
        // Index 1 with amount 2 skips 1×2 rows and returns rows 2 and 3. Their int keys come back
        // as doubles, because col_1 is typed double.
        var page = Helper.ApplyPaging(Filled(), 1, 2);
        Assert.Equal(new object[] { 2d, 3d }, page.Rows.Cast<DataRow>().Select(x => x["col_1"]));
        // Index 3 with amount 2 would skip 6 rows, more than the five that exist, so the page is
        // empty.
        Assert.Empty(Helper.ApplyPaging(Filled(), 3, 2).Rows);
    }

    [Fact]
    public void The_connector_types_are_the_modules_connectors_keyed_by_their_namespace()
    {
        var modules = new ModulesManager(typeof(Program));
        modules.LoadModules(ModulesFolder);

        var types = new ConnectorTypesManager(modules).ConnectorTypes;

        // The key is the last part of the namespace: BraroLio.Connectors.Mock gives "Mock".
        Assert.Equal("BraroLio.Connectors.Mock.MockConnector", types.Single(x => x.Key == "Mock").Type.FullName);
        Assert.DoesNotContain(types, x => x.Type.IsAbstract);
    }

    /// <summary>
    /// Records only connector states, in the order they are reported; data and log calls finish at
    /// once and do nothing.
    /// </summary>
    private class RecordingSignalRService : ISignalRService
    {
        public readonly List<(int, ConnectorState)> States = new();
        public Task UpdateData(int connectorId, int connectorDataStructureId, DataTable data) => Task.CompletedTask;
        public Task UpdateDataJson(int connectorId, int connectorDataStructureId, string json) => Task.CompletedTask;
        public Task AddLog(LogLine logLine) => Task.CompletedTask;

        public Task UpdateConnectorState(int connectorId, ConnectorState state)
        {
            States.Add((connectorId, state));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Each call builds fresh modules, a new cache and a new recorder, so no two tests share a
    /// ConnectorService.
    /// </summary>
    private static (ConnectorService, RecordingSignalRService) CreateService()
    {
        var modules = new ModulesManager(typeof(Program));
        modules.LoadModules(ModulesFolder);
        var provider = new ServiceCollection().AddLogging().BuildServiceProvider();
        var signalR = new RecordingSignalRService();
        return (new ConnectorService(provider, new ConnectorTypesManager(modules), Helper, new MemoryCache(new MemoryCacheOptions()), signalR), signalR);
    }

    [Fact]
    public async Task ConnectorService_adds_replaces_restarts_and_removes_connectors()
    {
        var (service, signalR) = CreateService();
        var mock = new ConnectorDTO { Id = 1, Type = "Mock" };

        Assert.True(await service.AddOrUpdateConnector(mock));
        var first = service.GetConnector(1);
        // Adding the same id again replaces the live instance with a new one.
        Assert.True(await service.AddOrUpdateConnector(mock));
        Assert.NotSame(first, service.GetConnector(1));
        // The first add reports Inactive; the replacement stops the old instance (Stopping), then
        // reports the new one as Inactive.
        Assert.Equal(new[] { (1, ConnectorState.Inactive), (1, ConnectorState.Stopping), (1, ConnectorState.Inactive) }, signalR.States);

        // Stopping removes the live instance, but the definition stays, so RestartConnector can
        // bring it back and connect.
        Assert.True(await service.StopConnector(1));
        Assert.Null(service.GetConnector(1));
        Assert.True(await service.RestartConnector(1));
        Assert.True((await service.ConnectConnector(1)).Connected);

        Assert.True(await service.RemoveConnector(1));
        Assert.Null(service.GetConnector(1));
        // Removing an id that is already gone answers false.
        Assert.False(await service.RemoveConnector(1));
    }

    [Fact]
    public async Task ConnectorService_keeps_a_connector_of_unknown_type_only_as_its_definition_also_after_a_restart()
    {
        var (service, _) = CreateService();
        var unknown = new ConnectorDTO { Id = 4, Type = "Nothing", ConnectorDataStructures = { Structure() } };

        // An unknown type answers false, yet the definition is kept: the restart below succeeds
        // without creating an instance.
        Assert.False(await service.AddOrUpdateConnector(unknown));
        Assert.True(await service.RestartConnector(4));
        Assert.Null(service.GetConnector(4));
        Assert.False((await service.ConnectConnector(4)).Connected);
        await service.StopAllConnectors();
        // The stored structure is the same object passed in, even after StopAllConnectors.
        Assert.Same(unknown.ConnectorDataStructures[0], service.GetConnectorDataStructure(4, 11));
        Assert.True(service.RemoveConnectorDataStructure(4, 11));
        Assert.Null(service.GetConnectorDataStructure(4, 11));
        // RemoveConnector answers false for it, the same answer as removing an already removed
        // connector above.
        Assert.False(await service.RemoveConnector(4));
    }

    [Fact]
    public void The_proxy_settings_set_the_default_proxy_of_every_http_client()
    {
        // DefaultProxy is static for the whole process, so the finally block restores it and other
        // tests aren't affected.
        var original = HttpClient.DefaultProxy;
        // ProxyByPass lists its entries separated by semicolons, with a space after each one.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ProxyIp"] = "127.0.0.1", ["ProxyPort"] = "3128", ["ProxyUsername"] = "user", ["ProxyPassword"] = "secret", ["ProxyByPass"] = "localhost; .*\\.local"
        }).Build();
        // Startup loads the Modules folder beside the entry assembly, the test host here.
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "Modules"));
        try
        {
            // The first Startup argument is null here, and the services go into a collection that
            // is thrown away, since only the proxy side effect is checked.
            new Startup(null, configuration).ConfigureServices(new ServiceCollection());

            var proxy = Assert.IsType<WebProxy>(HttpClient.DefaultProxy);
            Assert.Equal(new Uri("http://127.0.0.1:3128/"), proxy.Address);
            // The bypass string is split at the semicolon and trimmed into two entries.
            Assert.Equal(new[] { "localhost", ".*\\.local" }, proxy.BypassList);
            Assert.Equal("user", ((NetworkCredential)proxy.Credentials).UserName);
            Assert.True(proxy.BypassProxyOnLocal);
        }
        finally
        {
            HttpClient.DefaultProxy = original;
        }
    }
}
