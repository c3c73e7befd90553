using Newtonsoft.Json.Linq;
using Xunit;
using static BraroLio.Tests.GenesysCloud.GenesysCloudHub;

namespace BraroLio.Tests.GenesysCloud;

/// <summary>
/// The connector's jobs as the hub drives it, against the Genesys Cloud stand-in serving its
/// example data file (stubs/GenesysCloud/genesys-data.json).
/// </summary>
public class GenesysCloudJobTests : IClassFixture<GenesysCloudHub>
{
    private const string Sales = "0f4c2b1a-6d3e-4a8b-9c71-5e2f8d9a1b01";
    private const string Support = "1a5d3c2b-7e4f-4b9c-8d82-6f3a9e0b2c02";
    private const string Chat = "2b6e4d3c-8f5a-4cad-9e93-7a4b0f1c3d03";
    private readonly GenesysCloudHub _cloud;

    public GenesysCloudJobTests(GenesysCloudHub cloud)
    {
        _cloud = cloud;
    }

    [Fact]
    public void Connect_WithGoodCredentials_SubscribesEachQueuesTopicsAndOpensTheChannel()
    {
        Assert.True((bool)_cloud.Connected["Connected"], _cloud.Connected.ToString());
        // Three queues with two topics each fit one channel.
        _cloud.WaitUntil(() => _cloud.Lines("(brarolio-client): 6 topics") > 0 && _cloud.Lines("(brarolio-client): websocket open") > 0,
            "the channel to be subscribed and opened");
    }

    [Fact]
    public void Connect_WithRefusedCredentials_IsFalseWithItsMessage()
    {
        var result = _cloud.Command("ConnectConnector", 10);
        Assert.False((bool)result["Connected"]);
        // The refusal has no expires_in, which the connector reports so.
        Assert.Equal("Genesys 10 - Token is expired", (string)result["ErrorMessage"]);
    }

    [Fact]
    public void Connect_WithoutAuthorizationUrl_IsFalseWithItsMessage()
    {
        var result = _cloud.Command("ConnectConnector", 11);
        Assert.False((bool)result["Connected"]);
        Assert.Equal("Genesys 11 - Authorization URL property missing", (string)result["ErrorMessage"]);
    }

    [Fact]
    public void GetData_HistoricQueue_HasTheAggregatesOfEachVoiceQueue()
    {
        var answer = Historic();
        Assert.Equal(0, (int)answer["ResultCode"]);
        Assert.Equal(3, (int)answer["TotalAvailableRecords"]);
        // Offered, OverSla, ServiceLevel (ratio), ServiceTarget (current), Abandon, Acd (counts).
        Assert.Equal(new[] { 42, 3, 0.9, 0.8, 2, 40 }, Row(answer, Sales).Skip(2).Take(6).Select(value => (double)value));
        Assert.Equal(17, (double)Row(answer, Support)[2]);
        // The query asks for voice only.
        Assert.Equal(0, (double)Row(answer, Chat)[2]);
    }

    [Fact]
    public void GetData_RealtimeQueue_HasTheWebsocketValuesAndAGrowingLongestWait()
    {
        Assert.True((bool)_cloud.Connected["Connected"]);
        JToken answer = null;
        // The data file has Sales' longest caller waiting since 90 s before the stand-in started.
        _cloud.WaitUntil(() => (double?)Row(answer = _cloud.GetData(82), Sales)?[11] >= 90, "the realtime values");
        // ActiveUsers, Alerting, Interacting, MemberUsers, OffQueueUsers, OnQueueUsers, UserPresences,
        // UserRoutingStatuses, Waiting (the waiting calls).
        Assert.Equal(new double[] { 5, 1, 3, 8, 1, 4, 0, 0, 2 }, Row(answer, Sales).Skip(2).Take(9).Select(value => (double)value));
        Assert.Equal(0, (double)Row(answer, Support)[11]);
        var longestWait = (double)Row(answer, Sales)[11];
        _cloud.WaitUntil(() => (double)Row(_cloud.GetData(82), Sales)[11] >= longestWait + 3, "the longest wait to grow", 15);
    }

    [Fact]
    public void GetData_HistoricQueue_IsUpdatedAgainAfterAFailedAggregatesQuery()
    {
        Historic();
        var data = File.ReadAllText(_cloud.StandIn.DataFile);
        var changed = JObject.Parse(data);
        changed["queues"][0]["historic"]["nOffered"]["count"] = 43;
        try
        {
            // The stand-in cannot read the file, so it answers the next aggregates query with an error.
            File.WriteAllText(_cloud.StandIn.DataFile, "{");
            Thread.Sleep(1000);
            int Queries() => _cloud.StandIn.Output.Split('\n').Count(line => line.Contains("brarolio-client POST") && line.Contains("/aggregates/query"));
            var queries = Queries();
            _cloud.WaitUntil(() => Queries() > queries, "a failed aggregates query");
            File.WriteAllText(_cloud.StandIn.DataFile, changed.ToString());
            _cloud.WaitUntil(() => (double?)Row(_cloud.GetData(81), Sales)?[2] == 43, "the aggregates after the failure", 15);
        }
        finally
        {
            File.WriteAllText(_cloud.StandIn.DataFile, data);
        }
    }

    [Fact]
    public void GetData_FilteredAndPaged_GivesThePageAndTheTotal()
    {
        Historic();
        var answer = _cloud.GetData(81, new[] { new { ColumnId = "col_8003", Type = "greaterThan", Data = new[] { "10" } } }, 1, 1);
        Assert.Equal(2, (int)answer["TotalAvailableRecords"]);
        Assert.Equal(Support, (string)Assert.Single(answer["Data"]["Rows"])[0]);
    }

    [Fact]
    public void GetData_UnknownCategory_IsAFailure()
    {
        var answer = _cloud.GetData(83);
        Assert.Equal(1, (int)answer["ResultCode"]);
        Assert.Equal("Genesys 8 - Data type not supported", (string)answer["ErrorMessage"]);
    }

    [Fact]
    public void Stop_EndsThePollingAndTheWebsocket()
    {
        var connected = _cloud.Command("ConnectConnector", 9);
        Assert.True((bool)connected["Connected"], connected.ToString());
        _cloud.WaitUntil(() => _cloud.Lines("second-client POST api.genesys.test") >= 3 && _cloud.Lines("(second-client): websocket open") == 1,
            "connector 9 to poll and open its channel");

        _cloud.Command("SetPreferredConnectorState", 9, 3);
        _cloud.WaitUntil(() => _cloud.Lines("(second-client): websocket closed") == 1, "the websocket to close");
        // Close drops the token, so a polling loop still running after it would call without one.
        Thread.Sleep(7000);
        Assert.DoesNotContain(_cloud.StandIn.Output.Split('\n'), line => line.StartsWith("[genesys] - ") && line.Contains("/api/v2/"));
    }

    /// <summary>
    /// Connector 8's historic table once the first aggregates have arrived.
    /// </summary>
    private JToken Historic()
    {
        Assert.True((bool)_cloud.Connected["Connected"]);
        JToken answer = null;
        _cloud.WaitUntil(() => (double?)Row(answer = _cloud.GetData(81), Sales)?[2] == 42, "the aggregates");
        return answer;
    }
}
