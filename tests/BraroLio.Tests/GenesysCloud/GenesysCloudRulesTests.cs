using BraroLio.Connectors.Genesys;
using BraroLio.Connectors.Genesys.DataModels;
using Newtonsoft.Json;
using Xunit;

namespace BraroLio.Tests.GenesysCloud;

/// <summary>
/// The topic split over channels, and the table updates from the aggregates and the websocket
/// notifications.
/// </summary>
public class GenesysCloudRulesTests
{
    [Fact]
    public void GetTopicList_SplitsTheTopicsOverChannelsOfAtMost1000_KeepingAQueuesTopicsTogether()
    {
        var queues = Enumerable.Range(0, 600).Select(i => new GenesysQueue { Id = $"q{i}" }).ToList();
        var lists = GenesysConnectorHelper.GetTopicList(queues);
        // 600 queues with two topics each make 1200 topics. The first channel takes 1000, ending
        // at index 999 with q499's details topic. The second takes the other 200, starting at
        // q500, so no queue's pair is split.
        Assert.Equal(new[] { 1000, 200 }, lists.Select(list => list.Count));
        Assert.Equal("v2.analytics.queues.q499.observations.details", lists[0][999]["id"]);
        Assert.Equal("v2.analytics.queues.q500.observations", lists[1][0]["id"]);
    }

    [Fact]
    public void UpdateHistoricQueueData_TakesRatioCurrentAndCounts_OfKnownQueuesAndColumns()
    {
        var tables = Tables();
        tables.UpdateHistoricQueueData(JsonConvert.DeserializeObject<HistoricQueueJsonModel>("""
            {"results": [
              {"group": {"queueId": "a"}, "data": [{"metrics": [
                {"metric": "oServiceLevel", "stats": {"ratio": 0.5, "numerator": 1, "denominator": 2}},
                {"metric": "oServiceTarget", "stats": {"current": 0.8}},
                {"metric": "nOffered", "stats": {"count": 7}},
                {"metric": "nError", "stats": {"count": 1}}]}]},
              {"group": {"queueId": "gone"}, "data": [{"metrics": [{"metric": "nOffered", "stats": {"count": 1}}]}]}]}
            """));
        // Tables added only queue a, so the result for gone must not create a row.
        var row = Assert.Single(tables.HistoricQueueData.Rows.Cast<System.Data.DataRow>());
        // Service level takes the ratio 0.5 rather than the numerator or denominator, target takes
        // current and offered takes count.
        Assert.Equal((0.5, 0.8, 7), ((double)row["oServiceLevel"], (double)row["oServiceTarget"], (int)row["nOffered"]));
    }

    [Fact]
    public void HandleMessage_RoutesByTopic_AndAQueueWithoutWaitingCallsReadsZero()
    {
        var tables = Tables();
        // The manager writes through the tables' two update methods; the third argument is a stub
        // that completes with true.
        var manager = new WebsocketManager(tables.UpdateRealtimeQueueData, tables.UpdateLongestWaitingDict, () => Task.FromResult(true));
        var row = tables.RealtimeQueueData.Rows.Find("a");
        var since = DateTime.UtcNow.AddSeconds(-100).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

        manager.HandleMessage("""{"topicName": "channel.metadata", "eventBody": {"message": "WebSocket Heartbeat"}}""");
        manager.HandleMessage("""{"topicName": "v2.analytics.queues.a.observations", "eventBody": {"data": [{"metrics": [{"metric": "oWaiting", "stats": {"count": 2}}]}]}}""");
        // The $$$ raw string keeps single braces literal for the JSON and interpolates only
        // {{{since}}}.
        manager.HandleMessage($$$"""{"topicName": "v2.analytics.queues.a.observations.details", "eventBody": {"results": [{"data": {"metric": "oWaiting", "observations": [{"observationDate": "{{{since}}}"}]}}]}}""");
        tables.UpdateLongestWaitingInRealtimeQueueDataTable();
        Assert.Equal(2, (int)row["oWaiting"]);
        // The observation date is 100 s old, so the longest wait reads 100, or up to 102 if the
        // steps in between run slowly.
        Assert.InRange((int)row["oLongestWaiting"], 100, 102);

        manager.HandleMessage("""{"topicName": "v2.analytics.queues.a.observations.details", "eventBody": {"results": [{"data": {"metric": "oWaiting"}}]}}""");
        tables.UpdateLongestWaitingInRealtimeQueueDataTable();
        // A details message without observations counts as no caller waiting, so the longest wait
        // drops back to 0.
        Assert.Equal(0, (int)row["oLongestWaiting"]);
    }

    private static GenesysConnectorDataTables Tables()
    {
        var tables = new GenesysConnectorDataTables();
        tables.AddQueuesToDataTables(new List<GenesysQueue> { new() { Id = "a", Name = "A" } });
        return tables;
    }
}
