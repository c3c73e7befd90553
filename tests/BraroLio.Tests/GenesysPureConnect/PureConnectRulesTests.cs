/*
 * Drives connector 4 by writing frames through the shared hub as its bridge, then polling GetData
 * until the expected cell shows up, so each test is a send-then-wait sequence. A frame is a
 * one-line JSON array ended by {<EOF>}, and a {<PING>} is sent after frames so the connector reads
 * again. Skills sends a ping, waits for agent1's status in structure 13, then returns structure
 * 11. xUnit shares one PureConnectHub across every test here, so data one test sends stays visible
 * to the others. Tests that change the ICWS data run their checks inside WithIcwsData's second
 * callback.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using static BraroLio.Tests.GenesysPureConnect.PureConnectHub;

namespace BraroLio.Tests.GenesysPureConnect;

/// <summary>
/// The bridge's frame parsing and the skill table's rules, through connector 4, whose bridge is
/// the test itself, with the ICWS stand-in serving its example data.
/// </summary>
public class PureConnectRulesTests : IClassFixture<PureConnectHub>
{
    /// <summary>
    /// Property suffixes that every workgroup frame built here carries, each with the value
    /// "00:00:00", next to the InteractionsWaiting count.
    /// </summary>
    private static readonly string[] LongestTimes = { "LongestWaitTime", "LongestAvailable", "LongestOnHoldTime", "LongestInboundACDInteraction", "LongestNonACDInteraction", "LongestOutboundACDInteraction", "LongestTalkTime" };
    private readonly PureConnectHub _hub;

    public PureConnectRulesTests(PureConnectHub hub)
    {
        _hub = hub;
    }

    /// <summary>
    /// Turns each (Id, Data) pair into an object with Id, the shared Type and Data under
    /// IceLibData, then appends the end marker. For example, Frame("skill", ("Dutch", {...})) gives
    /// [{"Id":"Dutch","Type":"skill","IceLibData":{...}}]{&lt;EOF&gt;}. Formatting.None keeps the
    /// frame on one line, so a caller can cut it at a fixed character index.
    /// </summary>
    private static string Frame(string type, params (string Id, JObject Data)[] items)
    {
        return new JArray(items.Select(x => new JObject { ["Id"] = x.Id, ["Type"] = type, ["IceLibData"] = x.Data })).ToString(Newtonsoft.Json.Formatting.None) + "{<EOF>}";
    }

    /// <summary>
    /// The wait makes structure 11 be read only after agent1 shows true in structure 13, that is,
    /// after the users' statuses have arrived.
    /// </summary>
    private JToken Skills()
    {
        _hub.SendAsBridge("{<PING>}");
        _hub.WaitUntil(() => Cell(_hub.GetData(4, 13), "agent1", 1304)?.Value<bool>() == true, "the users' statuses");
        return _hub.GetData(4, 11);
    }

    [Fact]
    public void A_frame_split_by_a_ping_and_a_second_frame_in_the_same_read_are_both_applied()
    {
        var workgroup = new JObject(LongestTimes.Select(x => new JProperty($"ININ.Workgroup:{x}", "00:00:00")));
        workgroup["ININ.Workgroup:InteractionsWaiting"] = 12;
        var skillFrame = Frame("skill", ("Dutch", new JObject { ["ININ.Skill:InteractionsWaiting"] = 11 }));

        // The first 20 characters stop partway through the skill frame, so this read holds only an
        // unfinished frame.
        _hub.SendAsBridge(skillFrame[..20]);
        _hub.SendAsBridge("{<PING>}");
        // The tail of the skill frame and a whole workgroup frame arrive together in a single
        // send.
        _hub.SendAsBridge(skillFrame[20..] + Frame("workgroup", ("Sales", workgroup)));
        // Only the first frame of a read is handled; the rest waits for the next read, a ping here.
        _hub.SendAsBridge("{<PING>}");

        _hub.WaitUntil(() => Cell(_hub.GetData(4, 11), "Dutch", 1107)?.Value<double>() == 11, "the split skill frame", 10);
        _hub.WaitUntil(() => Cell(_hub.GetData(4, 12), "Sales", 1208)?.Value<double>() == 12, "the second frame", 10);
    }

    [Fact]
    public void A_frame_that_is_no_JSON_is_skipped_and_the_next_frame_is_read()
    {
        // The array and object are never closed, but the {<EOF>} marker still ends the frame, so
        // the following frame must be parsed on its own.
        _hub.SendAsBridge("[{\"Id\":\"Dutch\"{<EOF>}");
        _hub.SendAsBridge(Frame("skill", ("Dutch", new JObject { ["ININ.Skill:InteractionsWaiting"] = 5 })));
        _hub.SendAsBridge("{<PING>}");

        // The value 5 can only come from the second frame, because the broken one holds no
        // statistics.
        _hub.WaitUntil(() => Cell(_hub.GetData(4, 11), "Dutch", 1107)?.Value<double>() == 5, "the frame after it", 10);
    }

    [Fact]
    public void A_workgroup_named_beyond_ASCII_gets_the_statistics_of_its_frame()
    {
        var workgroup = new JObject(LongestTimes.Select(x => new JProperty($"ININ.Workgroup:{x}", "00:00:00")));
        workgroup["ININ.Workgroup:InteractionsWaiting"] = 7;
        _hub.StandIns.WithIcwsData(changed =>
        {
            ((JArray)changed["workgroups"]).Add(new JObject { ["configurationId"] = new JObject { ["id"] = "Zuid-België", ["displayName"] = "Zuid-België" } });
        }, () =>
        {
            _hub.SendAsBridge("{<PING>}");
            // The frame is sent only once ICWS has put the non-ASCII workgroup into structure 12,
            // so the test checks its statistics on an existing row.
            _hub.WaitUntil(() => Cell(_hub.GetData(4, 12), "Zuid-België", 1201) != null, "the workgroup from ICWS");

            _hub.SendAsBridge(Frame("workgroup", ("Zuid-België", workgroup)));
            _hub.SendAsBridge("{<PING>}");

            _hub.WaitUntil(() => Cell(_hub.GetData(4, 12), "Zuid-België", 1208)?.Value<double>() == 7, "its statistics", 10);
        });
    }

    [Fact]
    public void A_second_Connect_leaves_one_ICWS_loop_polling()
    {
        // Counts the lines of the ICWS request log that contain a connection POST. The difference
        // between two counts gives the sign-ins made in between.
        int Logins() => _hub.StandIns.Icws().Split('\n').Count(x => x.Contains("POST /icws/connection"));
        // Makes sure connector 4 is already running with data before the second Connect.
        Skills();

        Assert.True(_hub.Command("ConnectConnector", 4)["Connected"].Value<bool>());
        // The one-second pause lets any sign-in started by this Connect land before the baseline
        // count is taken.
        Thread.Sleep(1000);
        var logins = Logins();
        Thread.Sleep(15000);

        // One loop signs in once a round, and a round takes over four seconds; two would sign in
        // six times or more.
        Assert.InRange(Logins() - logins, 1, 4);
    }

    [Fact]
    public void Service_level_reads_numeric_text_and_a_count_that_is_no_number_fails_GetData_with_its_message()
    {
        // The hub is shared across the class, so the finally block sends Dutch an empty payload.
        // Later tests then don't inherit the failing frame.
        try
        {
            // The target is sent as the text "1" and the missed target as the number 2. Both must
            // be read as numbers for the cells checked below.
            _hub.SendAsBridge(Frame("skill", ("Dutch", new JObject { ["ININ.Skill:ServiceLevelTarget"] = "1", ["ININ.Skill:ServiceLevelMissedTarget"] = 2 })));
            _hub.WaitUntil(() => Cell(Skills(), "Dutch", 1112)?.Value<double>() == 1, "the skill frame", 10);
            // Compared to six decimal places, because 100/3 has no exact double value.
            Assert.Equal(100.0 / 3, Cell(Skills(), "Dutch", 1114).Value<double>(), 6);

            // "n/a" cannot be read as a number. The test expects GetData for the whole structure
            // to fail with a non-zero ResultCode and a generic message naming the connector.
            _hub.SendAsBridge(Frame("skill", ("Dutch", new JObject { ["ININ.Skill:ServiceLevelTarget"] = "n/a", ["ININ.Skill:ServiceLevelMissedTarget"] = 2 })));
            _hub.WaitUntil(() => _hub.GetData(4, 11)["ResultCode"].Value<int>() != 0, "the failing frame", 10);
            Assert.Equal("GenesysPureConnect 4 - An error occured while retrieving data", _hub.GetData(4, 11)["ErrorMessage"].Value<string>());
        }
        finally
        {
            _hub.SendAsBridge(Frame("skill", ("Dutch", new JObject())));
        }
    }

    [Fact]
    public void Agent_counts_follow_the_logged_in_flag_of_the_status_messages()
    {
        // Starts from agent1 logged in, so the change below is the only cause of the logout.
        Skills();
        _hub.StandIns.WithIcwsData(changed =>
        {
            // Only agent1's loggedIn flag changes; the other users keep their statuses.
            changed["userStatuses"].First(x => x["userId"].Value<string>() == "agent1")["loggedIn"] = false;
        }, () =>
        {
            _hub.WaitUntil(() => Cell(_hub.GetData(4, 13), "agent1", 1304).Value<bool>() == false, "agent 1 to log out");

            var skills = _hub.GetData(4, 11);
            // Dutch keeps agent 2 (Away) by skill, and agents 2 and 3 (Available) by workgroup.
            Assert.Equal(new[] { 1.0, 0.0, 2.0, 1.0 }, new[] { 1103, 1104, 1105, 1106 }.Select(x => Cell(skills, "Dutch", x).Value<double>()));
        });
    }
}
