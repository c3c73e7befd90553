using Newtonsoft.Json.Linq;
using Xunit;

namespace BraroLio.Tests.Hub;

public class ReconnectingHubFixture : HubFixture
{
}

/// <summary>
/// Both commands end the hub's connection: it stops its connectors, reconnects after its random
/// pause of 15 to 45 s and asks for master and its config again.
/// </summary>
public class HubReconnectTests : IClassFixture<ReconnectingHubFixture>
{
    private readonly HubFixture _hub;

    public HubReconnectTests(ReconnectingHubFixture hub)
    {
        _hub = hub;
    }

    /// <summary>
    /// The Mock connector's own log line on Close; log lines queued while disconnected are sent
    /// once the hub is back.
    /// </summary>
    private int Stops() => _hub.Received("logs").Count(x => x["Message"].Value<string>() == "{ConnectorType} {ConnectorId} - Stopped");

    private void AssertReconnects(int fetchesBefore, int stopsBefore)
    {
        _hub.WaitUntil(() => Stops() > stopsBefore, "the connector to stop", 90);
        _hub.WaitUntil(() => _hub.Status()["configFetches"].Value<int>() > fetchesBefore, "the hub to reconnect", 90);
        _hub.WaitUntil(() => _hub.Command("ConnectConnector", 1)["Connected"].Value<bool>(), "the connector back");
    }

    [Fact]
    public void AbortConnection_logs_its_reason_and_the_hub_reconnects()
    {
        _hub.WaitUntil(() => _hub.Status()["connected"].Value<bool>(), "a connected hub", 90);
        var fetches = _hub.Status()["configFetches"].Value<int>();
        var stops = Stops();

        _hub.Command("AbortConnection", 2);

        AssertReconnects(fetches, stops);
        _hub.WaitUntil(() => _hub.Received("logs").Any(x => x["Message"].Value<string>() == "The Cloudifier could not be added to or updated in the cluster."), "the reason in the log");
    }

    [Fact]
    public void StopCurrentMaster_closes_and_the_hub_reconnects()
    {
        _hub.WaitUntil(() => _hub.Status()["connected"].Value<bool>(), "a connected hub", 90);
        var fetches = _hub.Status()["configFetches"].Value<int>();
        var stops = Stops();

        _hub.Command("StopCurrentMaster");

        AssertReconnects(fetches, stops);
    }
}
