using BraroLio.Tests.Hub;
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
    public JToken FirstConnect;

    public AvayaSshHubFixture() : base(Path.Combine(Root, "stubs/Cloud/avayassh-config.json"))
    {
        WaitUntil(() => (FirstConnect = Command("ConnectConnector", 1))["ErrorMessage"]?.Value<string>()?.Contains("has not been retrieved") != true, "the hub to create connector 1");
    }
}

public class AvayaSshTests : IClassFixture<AvayaSshHubFixture>
{
    private static readonly object GoodLogin = new { host = "127.0.0.2", username = "cms", password = "cms-stand-in" };
    private readonly AvayaSshHubFixture _hub;

    public AvayaSshTests(AvayaSshHubFixture hub)
    {
        _hub = hub;
    }

    private JToken GetData(int connectorId, int structureId) =>
        _hub.Command("GetData", new { ConnectorId = connectorId, ConnectorDataStructureId = structureId });

    private static string Rows(JToken result) => result["Data"]["Rows"].ToString(Newtonsoft.Json.Formatting.None);

    private void AddConnector(int id, object properties) =>
        _hub.Command("AddOrUpdateConnectorInConfig", (object)new object[] { new { Id = id, Type = "AvayaSSH", Properties = properties, ConnectorDataStructures = new object[0] } });

    [Fact]
    public void Connect_is_true_with_good_credentials_and_false_with_its_message_otherwise()
    {
        Assert.True(_hub.FirstConnect["Connected"].Value<bool>());

        var wrongPassword = _hub.Command("ConnectConnector", 2);
        Assert.False(wrongPassword["Connected"].Value<bool>());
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
        Assert.Equal("[[1.0,\"Sales\",120.0,\"00:00:35\",[12.0,3.0,2.0]],[2.0,\"Support\",80.0,\"00:01:02\",[8.0,1.0,4.0]],[3.0,\"Billing\",15.0,\"00:00:09\",[3.0,2.0,0.0]]]", Rows(result));
        Assert.Equal(3, result["TotalAvailableRecords"].Value<int>());
    }

    [Fact]
    public void GetData_with_field1_gives_the_rows_the_field_selects()
    {
        var result = GetData(1, 12);

        Assert.Equal(0, result["ResultCode"].Value<int>());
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
        Assert.StartsWith("Error: no menu item", result["ErrorMessage"].Value<string>());
    }

    [Fact]
    public void Two_GetData_requests_sent_at_once_are_both_answered_with_their_own_report()
    {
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

        _hub.Command("SetPreferredConnectorState", 4, 3);

        _hub.WaitUntil(() => _hub.Received("logs").Any(x => x["Message"].Value<string>().EndsWith("SSH Client disconnected") && x["Args"][1].Value<string>() == "4"), "connector 4 to disconnect", 20);
        Assert.Equal(4, GetData(4, 11)["ResultCode"].Value<int>());
    }

    [Fact]
    public void A_connector_that_was_never_connected_can_be_updated()
    {
        AddConnector(5, new { host = "127.0.0.2", username = "cms" });
        _hub.WaitUntil(() => _hub.Command("ConnectConnector", 5)["ErrorMessage"]?.Value<string>()?.Contains("Requires at least") == true, "connector 5 to be created", 20);

        AddConnector(5, GoodLogin);

        _hub.WaitUntil(() => _hub.Command("ConnectConnector", 5)["Connected"].Value<bool>(), "the updated connector 5 to connect", 20);
    }

    [Fact]
    public void Blank_values_take_their_column_types_default_and_are_left_out_of_lists()
    {
        var result = GetData(1, 15);

        Assert.Equal("[[4.0,\"Back office\",0.0,\"00:00:00\",[5.0,1.0]]]", Rows(result));
    }

    [Fact]
    public void A_report_longer_than_one_read_is_gathered_up_to_its_end_marker()
    {
        var result = GetData(1, 16);

        Assert.Equal(0, result["ResultCode"].Value<int>());
        Assert.Equal(288, result["Data"]["Rows"].Count());
        Assert.Equal("[\"23:45\",3.0,14.0]", result["Data"]["Rows"].Last().ToString(Newtonsoft.Json.Formatting.None));
    }
}
