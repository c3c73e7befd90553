/*
 * Sends cloud commands through HubFixture.Command and checks the JSON answers against the example
 * config's Mock connector. One fixture is shared by every test in the class, so connectors added
 * here (ids 2 and 3) stay in the config while other tests run, and each test uses its own id.
 * GetData wraps the GetData command with optional filters and paging, and Rows takes the row array
 * from its answer. Config changes are checked by polling with WaitUntil instead of asserting right
 * after the command returns.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraroLio.Tests.Hub;

/// <summary>
/// The cloud's commands, sent through the stand-in cloud to the hub that runs the README's example
/// config (one Mock connector, id 1, structure 11).
/// </summary>
public class HubJobTests : IClassFixture<HubFixture>
{
    private readonly HubFixture _hub;

    public HubJobTests(HubFixture hub)
    {
        _hub = hub;
    }

    /// <summary>
    /// Leaving the query parameters and paging null asks for every row, as in the test that expects
    /// all three Mock rows.
    /// </summary>
    private JToken GetData(int connectorId, int structureId, object queryParameters = null, int? pageIndex = null, int? pageAmount = null)
    {
        return _hub.Command("GetData", new { ConnectorId = connectorId, ConnectorDataStructureId = structureId, QueryParameters = queryParameters, PageIndex = pageIndex, PageAmount = pageAmount });
    }

    /// <summary>
    /// Rows are arrays indexed by column position, so [0][6] is the seventh cell of the first row.
    /// </summary>
    private static JArray Rows(JToken result) => (JArray)result["Data"]["Rows"];

    [Fact]
    public void Hub_waits_until_it_is_confirmed_master_then_fetches_its_config_and_creates_the_mock_connector()
    {
        // No config was fetched before the hub was confirmed master, and at least one fetch
        // happened after that.
        Assert.Equal(0, _hub.ConfigFetchesBeforeMaster);
        Assert.True(_hub.Status()["configFetches"].Value<int>() > 0);
        // Polled, because the Mock connector may not be created yet when the test starts.
        _hub.WaitUntil(() => _hub.Command("ConnectConnector", 1)["Connected"].Value<bool>(), "the Mock connector");
    }

    [Fact]
    public void ConnectConnector_answers_false_with_its_message_for_an_unknown_id()
    {
        var result = _hub.Command("ConnectConnector", 77);
        Assert.False(result["Connected"].Value<bool>());
        // The error message names the id that was asked for.
        Assert.Contains("77", result["ErrorMessage"].Value<string>());
    }

    [Fact]
    public void GetData_computes_the_mock_rows_with_a_counter_that_advances_and_list_cells_intact()
    {
        var first = GetData(1, 11);
        var second = GetData(1, 11);

        // Two calls in a row: the first must succeed with all three rows and a total that matches.
        Assert.Equal(0, first["ResultCode"].Value<int>());
        Assert.Equal(3, Rows(first).Count);
        Assert.Equal(3, first["TotalAvailableRecords"].Value<int>());
        Assert.Equal(new[] { "a", "b" }, Rows(first)[0][6].ToObject<string[]>());
        // The list column reports its .NET type name, List<string>, while its cell still arrives
        // as a JSON array.
        Assert.Equal("System.Collections.Generic.List`1[System.String]", first["Data"]["Columns"][6]["DataType"].Value<string>());
        // The third cell of the first row must grow between the two calls.
        Assert.True(Rows(second)[0][2].Value<double>() > Rows(first)[0][2].Value<double>());
    }

    [Fact]
    public void GetData_filters_by_query_parameters_and_pages_with_the_total_before_paging()
    {
        // One filter: col_4 must equal "true".
        var open = new[] { new { ColumnId = "col_4", Type = "equals", Data = new[] { "true" } } };

        // Two of the three rows match, so the total is 2. Page index 1 with amount 1 skips the
        // first match and returns only the second one, Billing.
        var result = GetData(1, 11, open, pageIndex: 1, pageAmount: 1);

        Assert.Equal(2, result["TotalAvailableRecords"].Value<int>());
        Assert.Single(Rows(result));
        Assert.Equal("Billing", Rows(result)[0][1].Value<string>());
    }

    [Fact]
    public void GetData_answers_ConnectorUnavailable_for_an_unknown_connector()
    {
        // Casts the numeric ResultCode to GetDataResultCode to compare its name.
        Assert.Equal("ConnectorUnavailable", ((BraroLio.Shared.Connectors.GetDataResultCode)GetData(55, 11)["ResultCode"].Value<int>()).ToString());
    }

    [Fact]
    public void Connectors_are_added_served_and_removed_and_an_empty_list_is_refused()
    {
        // A second Mock connector with no properties and no data structures.
        var connector = new { Id = 2, Type = "Mock", Properties = new { }, ConnectorDataStructures = new object[0] };
        // The outer object[] holds the command's arguments; its single element is the list of
        // connectors.
        Assert.True(_hub.Command("AddOrUpdateConnectorInConfig", new object[] { new[] { connector } })["Success"].Value<bool>());
        _hub.WaitUntil(() => _hub.Command("ConnectConnector", 2)["Connected"].Value<bool>(), "connector 2");

        Assert.True(_hub.Command("RemoveConnectorFromConfig", new object[] { new[] { 2 } })["Success"].Value<bool>());
        // Once removed, id 2 answers Connected false, like any unknown id.
        _hub.WaitUntil(() => !_hub.Command("ConnectConnector", 2)["Connected"].Value<bool>(), "connector 2 to go");

        // An empty list is refused with Success false and this exact message.
        var empty = _hub.Command("AddOrUpdateConnectorInConfig", new object[] { new object[0] });
        Assert.False(empty["Success"].Value<bool>());
        Assert.Equal("The to be added connectors list is empty", empty["ErrorMessage"].Value<string>());
    }

    [Fact]
    public void A_data_structure_added_to_the_config_is_served_and_gone_once_removed()
    {
        // Copies the first data structure of the example config, then gives it id 12 and a single
        // mock row named Added.
        var structure = JToken.Parse(File.ReadAllText(Path.Combine(HubFixture.Root, "stubs/Cloud/example-config.json")))[0]["ConnectorDataStructures"][0];
        structure["Id"] = 12;
        structure["Properties"]["mockData"] = "[{\"id\":\"9\",\"name\":\"Added\"}]";

        Assert.True(_hub.Command("AddOrUpdateConnectorDataStructureInConfig", 1, new[] { structure })["Success"].Value<bool>());
        Assert.Equal("Added", Rows(GetData(1, 12))[0][1].Value<string>());

        Assert.True(_hub.Command("RemoveConnectorDataStructureFromConfig", 1, new[] { 12 })["Success"].Value<bool>());
        // After removal, the test expects GetData for structure 12 to throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => GetData(1, 12));
    }

    [Fact]
    public void SetPreferredConnectorState_stops_and_restarts_a_connector()
    {
        var connector = new { Id = 3, Type = "Mock", Properties = new { }, ConnectorDataStructures = new object[0] };
        _hub.Command("AddOrUpdateConnectorInConfig", new object[] { new[] { connector } });
        _hub.WaitUntil(() => _hub.Command("ConnectConnector", 3)["Connected"].Value<bool>(), "connector 3");

        _hub.Command("SetPreferredConnectorState", 3, (int)BraroLio.Shared.DTOs.ConnectorState.Stopped);
        _hub.WaitUntil(() => !_hub.Command("ConnectConnector", 3)["Connected"].Value<bool>(), "connector 3 to stop");
        // Earlier states of connector 3, from when it was added, are in the same list. Taking only
        // the last two isolates the stop: Stopping, then Inactive.
        var states = _hub.Received("states").Where(x => x["connectorId"].Value<int>() == 3).Select(x => x["state"].Value<string>()).ToList();
        Assert.Equal(new[] { "Stopping", "Inactive" }, states.Skip(states.Count - 2));

        // Both New and Broken as the preferred state bring the stopped connector back to
        // Connected.
        foreach (var state in new[] { BraroLio.Shared.DTOs.ConnectorState.New, BraroLio.Shared.DTOs.ConnectorState.Broken })
        {
            _hub.Command("SetPreferredConnectorState", 3, (int)state);
            _hub.WaitUntil(() => _hub.Command("ConnectConnector", 3)["Connected"].Value<bool>(), $"connector 3 to restart on {state}");
        }
    }

    [Fact]
    public void The_hubs_log_lines_reach_the_cloud()
    {
        // Waits for the hub's own log line about fetching its config to arrive among the logs the
        // cloud received.
        _hub.WaitUntil(() => _hub.Received("logs").Any(x => x["Message"].Value<string>() == "Fetched configuration for connectors from Cloud"), "the log line");
    }
}
