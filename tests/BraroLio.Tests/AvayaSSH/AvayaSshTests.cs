/*
 * Tests the hub's AvayaSSH connectors by sending hub commands and checking the answers. The tests
 * cover connect results and their messages, the report rows GetData builds for structures 11 to
 * 16, stopping, updating a connector that never connected, and reconnecting while requests wait.
 * One fixture serves every test of the class, so connectors 1 to 3 are created from the config
 * once, and the tests that need their own connector add ids 4, 5 and 6. Echo skips the hub and
 * sends requests through the SSH connector's GetData on the same sshd, to check how its requests
 * are answered in turn.
 */
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.DTOs;
using BraroLio.Tests.Hub;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraroLio.Tests.AvayaSSH;

/// <summary>
/// The hub with the README's AvayaSSH example config (stubs/Cloud/avayassh-config.json), against
/// the sshd on 127.0.0.2:22 and the stand-in reporting CLI that .ci/services/sshd.sh sets up.
/// Connector 1 is connected once here (as soon as the hub has created it from the config); 2 has
/// a wrong password and 3 no password.
/// </summary>
public class AvayaSshHubFixture : HubFixture
{
    /// <summary>
    /// Keeps the ConnectConnector answer that ended the constructor's wait, so the connect test
    /// checks that first connection instead of sending a second one.
    /// </summary>
    public JToken FirstConnect;

    public AvayaSshHubFixture() : base(Path.Combine(Root, "stubs/Cloud/avayassh-config.json"))
    {
        // The assignment inside the predicate keeps each answer, and the wait ends once the
        // message no longer says the connector has not been retrieved. A missing message also ends
        // it, because ?.Contains then gives null, and null != true.
        WaitUntil(() => (FirstConnect = Command("ConnectConnector", 1))["ErrorMessage"]?.Value<string>()?.Contains("has not been retrieved") != true, "the hub to create connector 1");
    }
}

public class AvayaSshTests : IClassFixture<AvayaSshHubFixture>
{
    /// <summary>
    /// Login for the connectors the tests add (4, 5 and 6). Their waits expect Connected to become
    /// true with it.
    /// </summary>
    private static readonly object GoodLogin = new { host = "127.0.0.2", username = "cms", password = "cms-stand-in" };
    private readonly AvayaSshHubFixture _hub;

    public AvayaSshTests(AvayaSshHubFixture hub)
    {
        _hub = hub;
    }

    private JToken GetData(int connectorId, int structureId) =>
        _hub.Command("GetData", new { ConnectorId = connectorId, ConnectorDataStructureId = structureId });

    /// <summary>
    /// Compact JSON of all rows, so a whole table is compared as one string. Numbers serialize as
    /// doubles, for example 1.0.
    /// </summary>
    private static string Rows(JToken result) => result["Data"]["Rows"].ToString(Newtonsoft.Json.Formatting.None);

    /// <summary>
    /// The cast to object makes the array a single argument to Command instead of its params array.
    /// Without structures the connector gets an empty list.
    /// </summary>
    private void AddConnector(int id, object properties, object structures = null) =>
        _hub.Command("AddOrUpdateConnectorInConfig", (object)new object[] { new { Id = id, Type = "AvayaSSH", Properties = properties, ConnectorDataStructures = structures ?? new object[0] } });

    /// <summary>
    /// An SSH connector on the same sshd whose GetDataSsh answers at once with the structure's id,
    /// and throws for structure 0.
    /// </summary>
    private class Echo : SshConnector
    {
        /// <summary>
        /// Built directly, outside the hub, with the same host and login as GoodLogin, so Connect
        /// opens a real SSH session.
        /// </summary>
        public Echo() : base(new ConnectorDTO { Id = 9, Type = "Echo", Properties = new() { ["host"] = "127.0.0.2", ["username"] = "cms", ["password"] = "cms-stand-in" } },
            NullLogger<BaseConnector>.Instance, null, null)
        {
        }

        /// <summary>
        /// Structure 0 throws when the method is called instead of returning a faulted task, which
        /// is the case the queue test needs. Any other id answers at once with the id as its
        /// message.
        /// </summary>
        public override Task<GetDataResult> GetDataSsh(ConnectorDataStructureDTO connectorDataStructureDTO) =>
            connectorDataStructureDTO.Id == 0
                ? throw new InvalidOperationException("no structure 0")
                : Task.FromResult(new GetDataResult(GetDataResultCode.Success, message: connectorDataStructureDTO.Id.ToString()));

        /// <summary>
        /// Goes through the base GetData with an OnRequest structure, so each request takes the
        /// same path as the connector's real requests.
        /// </summary>
        public Task<GetDataResult> Request(int structureId) =>
            GetData(new ConnectorDataStructureDTO { Id = structureId, Type = DataRetrievalType.OnRequest });
    }

    [Fact]
    public void Connect_is_true_with_good_credentials_and_false_with_its_message_otherwise()
    {
        Assert.True(_hub.FirstConnect["Connected"].Value<bool>());

        var wrongPassword = _hub.Command("ConnectConnector", 2);
        Assert.False(wrongPassword["Connected"].Value<bool>());
        // Messages take the form "<type> <id> - <text>".
        Assert.Equal("AvayaSSH 2 - SSH Client could not connect with the provided parameters", wrongPassword["ErrorMessage"].Value<string>());

        var noPassword = _hub.Command("ConnectConnector", 3);
        Assert.False(noPassword["Connected"].Value<bool>());
        Assert.Equal("AvayaSSH 3 - Requires at least a host, username and password variable", noPassword["ErrorMessage"].Value<string>());
    }

    [Fact]
    public void GetData_gives_the_report_rows_in_the_columns_their_header_names_map_to()
    {
        var result = GetData(1, 11);

        Assert.Equal(0, result["ResultCode"].Value<int>());
        // Values come in column order: numbers as doubles, times as text and the last column as a
        // list of numbers.
        Assert.Equal("[[1.0,\"Sales\",120.0,\"00:00:35\",[12.0,3.0,2.0]],[2.0,\"Support\",80.0,\"00:01:02\",[8.0,1.0,4.0]],[3.0,\"Billing\",15.0,\"00:00:09\",[3.0,2.0,0.0]]]", Rows(result));
        Assert.Equal(3, result["TotalAvailableRecords"].Value<int>());
    }

    [Fact]
    public void GetData_with_field1_gives_the_rows_the_field_selects()
    {
        var result = GetData(1, 12);

        Assert.Equal(0, result["ResultCode"].Value<int>());
        // Structure 12's field1 selects only the Support row.
        Assert.Equal("[[2.0,\"Support\",80.0,\"00:01:02\",[8.0,1.0,4.0]]]", Rows(result));
    }

    [Fact]
    public void GetData_answers_no_records_found_as_success_without_rows()
    {
        var result = GetData(1, 13);

        Assert.Equal(0, result["ResultCode"].Value<int>());
        Assert.Equal("[]", Rows(result));
    }

    [Fact]
    public void GetData_answers_an_error_line_of_the_cli_as_a_failure_with_that_line()
    {
        var result = GetData(1, 14);

        Assert.Equal(1, result["ResultCode"].Value<int>());
        // ResultCode 1 is a failure, and the message begins with the CLI's own error line.
        Assert.StartsWith("Error: no menu item", result["ErrorMessage"].Value<string>());
    }

    [Fact]
    public void Two_GetData_requests_sent_at_once_are_both_answered_with_their_own_report()
    {
        // Both requests run on pool threads so they overlap. TableName carries the structure id,
        // which shows that each answer reached the request that asked for it.
        var all = Task.Run(() => GetData(1, 11));
        var selected = Task.Run(() => GetData(1, 12));

        Assert.Equal("11", all.Result["Data"]["TableName"].Value<string>());
        Assert.Equal(3, all.Result["Data"]["Rows"].Count());
        Assert.Equal("12", selected.Result["Data"]["TableName"].Value<string>());
        Assert.Equal(1, selected.Result["Data"]["Rows"].Count());
    }

    [Fact]
    public void Stop_disconnects_the_ssh_client_and_removes_the_connector()
    {
        AddConnector(4, GoodLogin);
        _hub.WaitUntil(() => _hub.Command("ConnectConnector", 4)["Connected"].Value<bool>(), "connector 4 to connect", 20);

        // State 3 stops the connector. The test then waits for the log entry that ends with the
        // disconnect text and has the connector id as its second argument.
        _hub.Command("SetPreferredConnectorState", 4, 3);

        _hub.WaitUntil(() => _hub.Received("logs").Any(x => x["Message"].Value<string>().EndsWith("SSH Client disconnected") && x["Args"][1].Value<string>() == "4"), "connector 4 to disconnect", 20);
        // Once the connector is removed, GetData answers with ResultCode 4.
        Assert.Equal(4, GetData(4, 11)["ResultCode"].Value<int>());
    }

    [Fact]
    public void A_connector_that_was_never_connected_can_be_updated()
    {
        // Without a password the connect fails with "Requires at least", and that answer also
        // shows the hub has created connector 5.
        AddConnector(5, new { host = "127.0.0.2", username = "cms" });
        _hub.WaitUntil(() => _hub.Command("ConnectConnector", 5)["ErrorMessage"]?.Value<string>()?.Contains("Requires at least") == true, "connector 5 to be created", 20);

        // Replaces the same id with a full login, although the first version never opened a
        // client.
        AddConnector(5, GoodLogin);

        _hub.WaitUntil(() => _hub.Command("ConnectConnector", 5)["Connected"].Value<bool>(), "the updated connector 5 to connect", 20);
    }

    [Fact]
    public void Blank_values_take_their_column_types_default_and_are_left_out_of_lists()
    {
        var result = GetData(1, 15);

        // In structure 15's row the blank number becomes 0.0, the blank time becomes 00:00:00, and
        // the list keeps only its two non-blank values.
        Assert.Equal("[[4.0,\"Back office\",0.0,\"00:00:00\",[5.0,1.0]]]", Rows(result));
    }

    [Fact]
    public void A_report_longer_than_one_read_is_gathered_up_to_its_end_marker()
    {
        var result = GetData(1, 16);

        Assert.Equal(0, result["ResultCode"].Value<int>());
        // All 288 rows, with the last one complete, arrive only if reading goes on past the first
        // read up to the end marker.
        Assert.Equal(288, result["Data"]["Rows"].Count());
        Assert.Equal("[\"23:45\",3.0,14.0]", result["Data"]["Rows"].Last().ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact]
    public void The_queue_answers_the_requests_after_one_that_threw_and_each_of_many_sent_at_once()
    {
        var connector = new Echo();
        Assert.True(connector.Connect().Result.Connected);
        try
        {
            var threw = connector.Request(0);
            var next = connector.Request(1);
            // If a thrown request stopped the queue, the next request would never finish, and the
            // 10 second wait would fail.
            Assert.True(Task.WaitAll(new Task[] { threw, next }, TimeSpan.FromSeconds(10)), "the request after the one that threw was not answered");
            // The exception's message is wrapped into the failure text instead of being thrown to
            // the caller.
            Assert.Equal("Data retrieval failed with the following error: no structure 0", threw.Result.ErrorMessage);
            Assert.Equal("1", next.Result.RawData);

            // 2000 requests from pool threads. Each RawData must equal its own id, position by
            // position, so no answer may reach another request.
            var many = Enumerable.Range(1, 2000).Select(id => Task.Run(() => connector.Request(id))).ToArray();
            Assert.True(Task.WaitAll(many, TimeSpan.FromSeconds(30)), $"{many.Count(x => !x.IsCompleted)} of 2000 requests were not answered");
            Assert.Equal(Enumerable.Range(1, 2000).Select(id => id.ToString()), many.Select(x => x.Result.RawData));
        }
        finally
        {
            // Closes in finally so the SSH session ends even when an assertion fails.
            connector.Close();
        }
    }

    [Fact]
    public void Requests_waiting_when_the_connector_connects_again_get_their_whole_report_or_a_failure()
    {
        // Connector 6 gets the first config connector's structures, so ids 16, 11 and 12 give the
        // same reports as on connector 1.
        var structures = JArray.Parse(File.ReadAllText(Path.Combine(HubFixture.Root, "stubs/Cloud/avayassh-config.json")))[0]["ConnectorDataStructures"];
        AddConnector(6, GoodLogin, structures);
        _hub.WaitUntil(() => _hub.Command("ConnectConnector", 6)["Connected"].Value<bool>(), "connector 6 to connect", 20);

        var rows = new Dictionary<int, int> { [16] = 288, [11] = 3, [12] = 1 };
        var requests = rows.Keys.ToDictionary(id => id, id => Task.Run(() => GetData(6, id)));
        // Lets the requests get under way before the reconnect.
        Thread.Sleep(200);
        _hub.Command("ConnectConnector", 6);

        Assert.True(Task.WaitAll(requests.Values.ToArray(), TimeSpan.FromSeconds(40)), "a request was not answered");
        foreach (var (id, request) in requests)
            Assert.True(request.Result["ResultCode"].Value<int>() == 1 || request.Result["Data"]["Rows"].Count() == rows[id], $"{id}: {request.Result}");
    }
}
