using System.Diagnostics;
using System.Text;
using BraroLio.Tests.Hub;
using Newtonsoft.Json.Linq;

namespace BraroLio.Tests.GenesysCloud;

/// <summary>
/// The Genesys Cloud stand-in on a free port of login.genesys.test and api.genesys.test (see
/// .ci/services/genesys-hosts.sh) with its example data file plus a second client, and a cloud
/// config of the README's example connector in four forms: 8 as given (with a structure of an
/// unknown category added), 9 signed in as the second client, 10 with a wrong secret and 11
/// without authorizationUrl.
/// </summary>
public class GenesysCloudStandIn : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("genesyscloud").FullName;
    private readonly StringBuilder _output = new();
    private readonly Process _process;
    public readonly string ConfigFile;
    public readonly string DataFile;

    public GenesysCloudStandIn()
    {
        var data = JObject.Parse(File.ReadAllText(Path.Combine(HubFixture.Root, "stubs/GenesysCloud/genesys-data.json")));
        ((JArray)data["clients"]).Add(new JObject { ["id"] = "second-client", ["secret"] = "second-secret" });
        DataFile = Path.Combine(_directory, "data.json");
        File.WriteAllText(DataFile, data.ToString());

        var port = HubFixture.FreePort("127.0.0.81");
        _process = HubFixture.StartBuilt("stubs/GenesysCloud", "BraroLio.GenesysCloudStandIn.dll",
            $"--urls \"https://127.0.0.81:{port};https://127.0.0.82:{port}\" --DataFile {DataFile}", _output);

        var example = JArray.Parse(File.ReadAllText(Path.Combine(HubFixture.Root, "stubs/Cloud/genesys-config.json")))[0];
        example["Properties"]["authorizationUrl"] = $"https://login.genesys.test:{port}/oauth/token";
        var unknown = example["ConnectorDataStructures"][0].DeepClone();
        unknown["Id"] = 83;
        unknown["Properties"]["category"] = "GenesysPureCloud.unknown";
        ((JArray)example["ConnectorDataStructures"]).Add(unknown);
        var config = new JArray();
        foreach (var (id, client, secret) in new[] { (8, "brarolio-client", "local-client-secret"), (9, "second-client", "second-secret"), (10, "brarolio-client", "wrong"), (11, "brarolio-client", "local-client-secret") })
        {
            var connector = example.DeepClone();
            connector["Id"] = id;
            connector["Properties"]["clientId"] = client;
            connector["Properties"]["clientSecret"] = secret;
            if (id == 11)
                ((JObject)connector["Properties"]).Remove("authorizationUrl");
            config.Add(connector);
        }
        ConfigFile = Path.Combine(_directory, "config.json");
        File.WriteAllText(ConfigFile, config.ToString());

        var stopwatch = Stopwatch.StartNew();
        while (!Output.Contains("Application started"))
        {
            if (stopwatch.Elapsed.TotalSeconds > 30)
                throw new TimeoutException($"The Genesys Cloud stand-in did not start\n{Output}");
            Thread.Sleep(250);
        }
    }

    public string Output
    {
        get
        {
            lock (_output)
                return _output.ToString();
        }
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill(true);
        Directory.Delete(_directory, true);
    }
}

/// <summary>
/// The stand-in cloud and the hub with the four connectors of <see cref="GenesysCloudStandIn"/>.
/// </summary>
public class GenesysCloudHub : HubFixture, IDisposable
{
    public readonly GenesysCloudStandIn StandIn;
    private readonly Lazy<JToken> _connected;

    public GenesysCloudHub() : this(new GenesysCloudStandIn())
    {
    }

    private GenesysCloudHub(GenesysCloudStandIn standIn) : base(standIn.ConfigFile)
    {
        StandIn = standIn;
        _connected = new Lazy<JToken>(() => Command("ConnectConnector", 8));
    }

    /// <summary>
    /// Connector 8's connect result; it connects on first use only.
    /// </summary>
    public JToken Connected => _connected.Value;

    /// <summary>
    /// The number of the stand-in's output lines that contain the text.
    /// </summary>
    public int Lines(string text) => StandIn.Output.Split('\n').Count(line => line.Contains(text));

    public JToken GetData(int structure, object queryParameters = null, int? pageIndex = null, int? pageAmount = null) =>
        Command("GetData", new { ConnectorId = 8, ConnectorDataStructureId = structure, QueryParameters = queryParameters, PageIndex = pageIndex, PageAmount = pageAmount });

    /// <summary>
    /// The answer's row whose first cell (the queue id) is the given one.
    /// </summary>
    public static JArray Row(JToken answer, string queueId) => (JArray)answer["Data"]["Rows"].FirstOrDefault(row => (string)row[0] == queueId);

    public new void Dispose()
    {
        base.Dispose();
        StandIn.Dispose();
    }
}
