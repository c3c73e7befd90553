using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BraroLio.Tests.Hub;
using Newtonsoft.Json.Linq;

namespace BraroLio.Tests.GenesysPureConnect;

/// <summary>
/// The ICWS stand-in and the bridge stand-in on free ports, each with its own copy of its example
/// data file, and a cloud config of the README's example connector in four forms: 1 with both
/// stand-ins, 2 with nothing at its socket port, 3 without socketPort, and 4 whose socket port the
/// test itself feeds as the bridge.
/// </summary>
public class PureConnectStandIns : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("pureconnect").FullName;
    private readonly List<(Process Process, StringBuilder Output)> _processes = new();
    public readonly string IcwsData, BridgeData, ConfigFile;
    public readonly Dictionary<int, int> SocketPorts = new() { [1] = HubFixture.FreePort(), [2] = HubFixture.FreePort(), [4] = HubFixture.FreePort() };

    public PureConnectStandIns()
    {
        IcwsData = Copy("stubs/Icws/example-data.json");
        BridgeData = Copy("stubs/IceLibBridge/example-data.json");
        var icwsPort = HubFixture.FreePort();
        Icws = Start("stubs/Icws", "BraroLio.IcwsStandIn.dll", $"--urls http://127.0.0.1:{icwsPort} --DataFile {IcwsData}");
        Bridge = Start("stubs/IceLibBridge", "BraroLio.IceLibBridgeStandIn.dll", $"--port {SocketPorts[1]} --DataFile {BridgeData}");

        var example = JArray.Parse(File.ReadAllText(Path.Combine(HubFixture.Root, "stubs/Cloud/genesyspureconnect-config.json")))[0];
        var config = new JArray();
        foreach (var id in new[] { 1, 2, 3, 4 })
        {
            var connector = example.DeepClone();
            connector["Id"] = id;
            connector["Properties"]["host"] = $"http://127.0.0.1:{icwsPort}";
            if (SocketPorts.TryGetValue(id, out var port))
                connector["Properties"]["socketPort"] = port;
            else
                ((JObject)connector["Properties"]).Remove("socketPort");
            config.Add(connector);
        }
        ConfigFile = Path.Combine(_directory, "config.json");
        File.WriteAllText(ConfigFile, config.ToString());
    }

    public Func<string> Icws { get; }
    public Func<string> Bridge { get; }

    /// <summary>
    /// Rewrites a data file in one step, so the stand-in never reads half of it.
    /// </summary>
    public static void Write(string file, JToken data)
    {
        File.WriteAllText(file + ".new", data.ToString());
        File.Move(file + ".new", file, true);
    }

    /// <summary>
    /// Runs the check while the ICWS data file holds the change, and puts the file back after it.
    /// </summary>
    public void WithIcwsData(Action<JObject> change, Action check)
    {
        var original = JObject.Parse(File.ReadAllText(IcwsData));
        var changed = (JObject)original.DeepClone();
        change(changed);
        try
        {
            Write(IcwsData, changed);
            check();
        }
        finally
        {
            Write(IcwsData, original);
        }
    }

    private string Copy(string exampleFile)
    {
        var file = Path.Combine(_directory, Path.GetFileName(Path.GetDirectoryName(exampleFile)) + ".json");
        File.Copy(Path.Combine(HubFixture.Root, exampleFile), file);
        return file;
    }

    private Func<string> Start(string project, string assembly, string arguments)
    {
        var output = new StringBuilder();
        _processes.Add((HubFixture.StartBuilt(project, assembly, arguments, output), output));
        return () => { lock (output) return output.ToString(); };
    }

    public void Dispose()
    {
        foreach (var (process, _) in _processes)
            if (!process.HasExited)
                process.Kill(true);
        Directory.Delete(_directory, true);
    }
}

/// <summary>
/// The stand-in cloud and the hub with the four connectors of <see cref="PureConnectStandIns"/>.
/// </summary>
public class PureConnectHub : HubFixture, IDisposable
{
    public readonly PureConnectStandIns StandIns;
    private readonly Dictionary<int, JToken> _connects = new();
    private NetworkStream _bridge;

    public PureConnectHub() : this(new PureConnectStandIns())
    {
    }

    private PureConnectHub(PureConnectStandIns standIns) : base(standIns.ConfigFile)
    {
        StandIns = standIns;
        WaitUntil(() => Received("logs").Any(x => x["Message"].Value<string>() == "Fetched configuration for connectors from Cloud"), "the connectors to be made");
    }

    /// <summary>
    /// The answer of the connector's first ConnectConnector, which the tests that share the
    /// connector all take.
    /// </summary>
    public JToken Connect(int id)
    {
        lock (_connects)
        {
            if (!_connects.ContainsKey(id))
                _connects[id] = Command("ConnectConnector", id);
            return _connects[id];
        }
    }

    public void Reconnected(int id, JToken answer)
    {
        lock (_connects)
            _connects[id] = answer;
    }

    public JToken GetData(int connectorId, int structureId, object queryParameters = null, int? pageIndex = null, int? pageAmount = null)
    {
        return Command("GetData", new { ConnectorId = connectorId, ConnectorDataStructureId = structureId, QueryParameters = queryParameters, PageIndex = pageIndex, PageAmount = pageAmount });
    }

    /// <summary>
    /// The cell of the column with this id in the row whose first cell is rowId.
    /// </summary>
    public static JToken Cell(JToken result, string rowId, int columnId)
    {
        if (result["ResultCode"].Value<int>() != 0)
            throw new InvalidOperationException($"GetData failed: {result}");
        var column = result["Data"]["Columns"].ToList().FindIndex(x => x["ColumnName"].Value<string>() == $"col_{columnId}");
        var row = result["Data"]["Rows"].FirstOrDefault(x => x[0].Value<string>() == rowId);
        return row?[column];
    }

    /// <summary>
    /// Connects connector 4 with the test as its bridge, and sends the text as UTF-8.
    /// </summary>
    public void SendAsBridge(string text)
    {
        lock (StandIns)
        {
            if (_bridge == null)
            {
                var connect = Task.Run(() => Connect(4));
                TcpClient client = null;
                WaitUntil(() =>
                {
                    try
                    {
                        client = new TcpClient();
                        client.Connect(IPAddress.Loopback, StandIns.SocketPorts[4]);
                        return true;
                    }
                    catch (SocketException)
                    {
                        client.Dispose();
                        return false;
                    }
                }, "connector 4's listener");
                _bridge = client.GetStream();
                if (!connect.Result["Connected"].Value<bool>())
                    throw new InvalidOperationException($"Connector 4 did not connect: {connect.Result}");
            }
        }
        _bridge.Write(Encoding.UTF8.GetBytes(text));
        Thread.Sleep(300);
    }

    public new void Dispose()
    {
        _bridge?.Dispose();
        base.Dispose();
        StandIns.Dispose();
    }
}
