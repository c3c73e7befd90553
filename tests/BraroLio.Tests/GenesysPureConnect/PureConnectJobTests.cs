using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;
using static BraroLio.Tests.GenesysPureConnect.PureConnectHub;

namespace BraroLio.Tests.GenesysPureConnect;

/// <summary>
/// The connector's jobs as the hub drives it, against both stand-ins serving their example data
/// files (stubs/Icws/example-data.json and stubs/IceLibBridge/example-data.json).
/// </summary>
public class PureConnectJobTests : IClassFixture<PureConnectHub>
{
    private readonly PureConnectHub _hub;

    public PureConnectJobTests(PureConnectHub hub)
    {
        _hub = hub;
    }

    /// <summary>
    /// Connector 1 connected, with a full ICWS round (lists and statuses) behind it.
    /// </summary>
    private void Filled()
    {
        Assert.True(_hub.Connect(1)["Connected"].Value<bool>());
        // Column 1304 of structure 13 is the flag the loggedIn filter below selects on; it reads
        // true for agent1 only once statuses have arrived, and the ?. keeps the wait going while
        // agent1's row is still missing.
        _hub.WaitUntil(() => Cell(_hub.GetData(1, 13), "agent1", 1304)?.Value<bool>() == true, "the users' statuses");
    }

    private int IcwsCalls() => _hub.StandIns.Icws().Split('\n').Count(x => x.StartsWith("[icws] supervisor "));

    /// <summary>
    /// StartsWith keeps the counts apart: "[bridge] connected" does not match a "[bridge]
    /// disconnected" line.
    /// </summary>
    private int BridgeLines(string what) => _hub.StandIns.Bridge().Split('\n').Count(x => x.StartsWith($"[bridge] {what}"));

    [Fact]
    public void Connect_answers_true_with_both_stand_ins_up()
    {
        // Connect caches the first answer, so this may be the answer an earlier test already got.
        var answer = _hub.Connect(1);

        Assert.True(answer["Connected"].Value<bool>());
        Assert.Null(answer["ErrorMessage"].Value<string>());
        _hub.WaitUntil(() => BridgeLines("connected") > 0 && IcwsCalls() > 0, "both stand-ins to be called");
    }

    [Fact]
    public void Connect_answers_false_with_its_message_without_a_bridge_or_without_a_property()
    {
        // Connector 3's config has no socketPort at all.
        var noSocketPort = _hub.Connect(3);
        Assert.False(noSocketPort["Connected"].Value<bool>());
        Assert.Equal("GenesysPureConnect 3 - Host, Username, Password or Socket port missing", noSocketPort["ErrorMessage"].Value<string>());

        // Connector 2 has a socket port, but no bridge ever connects to it.
        var noBridge = _hub.Connect(2);
        Assert.False(noBridge["Connected"].Value<bool>());
        Assert.Equal("GenesysPureConnect 2 - PureConnect bridge not connected", noBridge["ErrorMessage"].Value<string>());
    }

    [Fact]
    public void GetData_skill_rows_take_names_and_agents_from_icws_and_statistics_from_the_bridge()
    {
        Filled();
        var skills = _hub.GetData(1, 11);

        Assert.Equal(2, skills["TotalAvailableRecords"].Value<int>());
        Assert.Equal("Dutch speaking", Cell(skills, "Dutch", 1102).Value<string>());
        // Dutch: agents 1 (Available) and 2 (Away) are logged in; its workgroups Sales and Support
        // add agent 3 (Available). Agent 4 is logged out.
        Assert.Equal(new[] { 2.0, 1.0, 3.0, 2.0 }, new[] { 1103, 1104, 1105, 1106 }.Select(x => Cell(skills, "Dutch", x).Value<double>()));
        Assert.Equal(new[] { 2.0, 1.0, 2.0, 1.0 }, new[] { 1103, 1104, 1105, 1106 }.Select(x => Cell(skills, "English", x).Value<double>()));
        Assert.Equal(3, Cell(skills, "Dutch", 1107).Value<double>());
        Assert.Equal(75, Cell(skills, "Dutch", 1114).Value<double>());
        Assert.Equal(0, Cell(skills, "English", 1114).Value<double>());
        // The bridge time has no zone, so it is parsed as local time to match DateTime.Now; the
        // range lets the cell lag up to two minutes behind.
        var longestWaiting = DateTime.Now - DateTime.Parse("2026-01-01T08:00:00");
        Assert.InRange(TimeSpan.Parse(Cell(skills, "Dutch", 1108).Value<string>()), longestWaiting - TimeSpan.FromMinutes(2), longestWaiting);
        Assert.Equal(TimeSpan.Zero, TimeSpan.Parse(Cell(skills, "English", 1108).Value<string>()));
        Assert.Equal("00:00:25", Cell(skills, "Dutch", 1116).Value<string>());
    }

    [Fact]
    public void GetData_workgroup_rows_have_their_media_types_service_level_and_longest_times()
    {
        Filled();
        var workgroups = _hub.GetData(1, 12);

        Assert.Equal(new[] { "Call", "Chat" }, Cell(workgroups, "Sales", 1203).ToObject<string[]>());
        Assert.Equal(new[] { "Call", "WorkItem" }, Cell(workgroups, "Support", 1203).ToObject<string[]>());
        Assert.Equal(90, Cell(workgroups, "Sales", 1237).Value<double>());
        Assert.Equal(25, Cell(workgroups, "Support", 1237).Value<double>());
        // A longest time counts on from when the bridge reported it; zero clears it.
        Assert.InRange(TimeSpan.Parse(Cell(workgroups, "Sales", 1216).Value<string>()), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(6));
        Assert.Equal(TimeSpan.Zero, TimeSpan.Parse(Cell(workgroups, "Sales", 1218).Value<string>()));
        Assert.Equal(4, Cell(workgroups, "Sales", 1208).Value<double>());
    }

    [Fact]
    public void GetData_agent_rows_are_filtered_and_paged_with_their_time_in_status()
    {
        Filled();
        var loggedIn = new[] { new { ColumnId = "col_1304", Type = "equals", Data = new[] { "true" } } };

        var all = _hub.GetData(1, 13, loggedIn);
        var page = _hub.GetData(1, 13, loggedIn, pageIndex: 1, pageAmount: 2);

        Assert.Equal(3, all["TotalAvailableRecords"].Value<int>());
        // agent4 is logged out, so the filter drops its row and Cell finds none.
        Assert.Null(Cell(all, "agent4", 1301));
        // Three rows match; at two per page, the zero-based page 1 holds only the third row, while
        // the total still counts all three.
        Assert.Equal(3, page["TotalAvailableRecords"].Value<int>());
        Assert.Single(page["Data"]["Rows"]);
        Assert.Equal("Lunch", Cell(all, "agent2", 1305).Value<string>());
        Assert.Equal("Away from desk", Cell(all, "agent2", 1303).Value<string>());
        Assert.Equal(new[] { "Call", "Chat" }, Cell(all, "agent1", 1307).ToObject<string[]>());
        Assert.Equal(12, Cell(all, "agent1", 1313).Value<double>());
        // With its Z, this time is parsed as UTC and turned into local time, so it can be
        // subtracted from DateTime.Now.
        var timeInStatus = DateTime.Now - DateTime.Parse("2026-01-01T08:15:00Z");
        Assert.InRange(TimeSpan.Parse(Cell(all, "agent2", 1306).Value<string>()), timeInStatus - TimeSpan.FromMinutes(2), timeInStatus);
    }

    [Fact]
    public void Users_whose_skills_have_no_effective_value_are_listed_with_the_others()
    {
        Filled();
        // WithIcwsData writes the changed copy and restores the original after the check, even if
        // the check fails.
        _hub.StandIns.WithIcwsData(changed =>
        {
            // Agent 1 is updated and agent 5 added with a skills object that holds no effective value.
            changed["users"].First(x => x["configurationId"]["id"].Value<string>() == "agent1")["skills"] = new JObject();
            ((JArray)changed["users"]).Add(new JObject { ["configurationId"] = new JObject { ["id"] = "agent5", ["displayName"] = "Eva Peters" }, ["statusText"] = "Available", ["skills"] = new JObject() });
        }, () =>
        {
            _hub.WaitUntil(() => Cell(_hub.GetData(1, 13), "agent5", 1302)?.Value<string>() == "Eva Peters", "agent 5 to be listed");
            // The new user is listed, and column 1308 holds an empty array for it.
            Assert.Empty(Cell(_hub.GetData(1, 13), "agent5", 1308));
        });
    }

    [Fact]
    public void User_statuses_are_taken_from_every_message_after_one_of_another_type()
    {
        Filled();
        _hub.StandIns.WithIcwsData(changed =>
        {
            changed["otherMessages"] = new JArray(new JObject { ["__type"] = "urn:inin.com:status:statusMessagesMessage", ["isDelta"] = true, ["statusMessageList"] = new JArray() });
            changed["userStatuses"].First(x => x["userId"].Value<string>() == "agent3")["notes"] = "Training";
        }, () =>
        {
            _hub.WaitUntil(() => Cell(_hub.GetData(1, 13), "agent3", 1305).Value<string>() == "Training", "agent 3's notes");
        });
    }

    [Fact]
    public void A_bridge_frame_that_changes_a_statistic_shows_in_the_next_GetData()
    {
        Filled();
        var original = JArray.Parse(File.ReadAllText(_hub.StandIns.BridgeData));
        var changed = (JArray)original.DeepClone();
        changed.First(x => x["Id"].Value<string>() == "Support")["IceLibData"]["ININ.Workgroup:InteractionsWaiting"] = 6;
        try
        {
            // Write swaps the file in one step; finally puts the original back, so later tests see
            // the example data.
            PureConnectStandIns.Write(_hub.StandIns.BridgeData, changed);
            _hub.WaitUntil(() => Cell(_hub.GetData(1, 12), "Support", 1208).Value<double>() == 6, "the changed statistic", 10);
        }
        finally
        {
            PureConnectStandIns.Write(_hub.StandIns.BridgeData, original);
        }
    }

    [Fact]
    public void After_a_second_Connect_Stop_still_closes_the_listener()
    {
        // The first SendAsBridge connects connector 4 with the test as its bridge. The following
        // ConnectConnector then goes to a connector that is already connected and must still
        // answer true.
        _hub.SendAsBridge("{<PING>}");
        Assert.True(_hub.Command("ConnectConnector", 4)["Connected"].Value<bool>());

        _hub.Command("SetPreferredConnectorState", 4, (int)BraroLio.Shared.DTOs.ConnectorState.Stopped);

        // The wait ends only when a connection attempt is refused, meaning nothing listens on
        // connector 4's port any more; the using disposes each attempt's client.
        _hub.WaitUntil(() =>
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, _hub.StandIns.SocketPorts[4]);
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }, "connector 4's port to be closed", 10);
    }

    [Fact]
    public void Stop_ends_the_loops_and_the_listener_and_a_later_Connect_works_again()
    {
        Filled();
        // This count is taken before the stop, so the wait below needs a new disconnect rather
        // than an earlier one.
        var disconnects = BridgeLines("disconnected");

        _hub.Command("SetPreferredConnectorState", 1, (int)BraroLio.Shared.DTOs.ConnectorState.Stopped);

        _hub.WaitUntil(() => BridgeLines("disconnected") > disconnects, "the bridge to be dropped", 10);
        // The first 3 s let calls already under way finish; no new supervisor call in the next 6 s
        // shows the ICWS loop has ended.
        Thread.Sleep(3000);
        var calls = IcwsCalls();
        Thread.Sleep(6000);
        Assert.Equal(calls, IcwsCalls());
        // A refused connect shows that connector 1's listener is closed, and equal counts show
        // that every bridge connection was dropped.
        Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, _hub.StandIns.SocketPorts[1]));
        Assert.Equal(BridgeLines("disconnected"), BridgeLines("connected"));

        // The hub makes a new connector on New, which connects on the same socket port.
        _hub.Command("SetPreferredConnectorState", 1, (int)BraroLio.Shared.DTOs.ConnectorState.New);
        _hub.WaitUntil(() =>
        {
            // ConnectConnector is retried until it answers true; Reconnected then replaces the
            // cached answer, so Filled and later tests see the new one.
            var answer = _hub.Command("ConnectConnector", 1);
            if (answer["Connected"].Value<bool>())
                _hub.Reconnected(1, answer);
            return answer["Connected"].Value<bool>();
        }, "connector 1 to connect again");
        // One more connect than disconnect means the bridge is connected again.
        _hub.WaitUntil(() => IcwsCalls() > calls && BridgeLines("connected") > BridgeLines("disconnected"), "both stand-ins to be called again");
        Filled();
    }
}
