using System.Diagnostics;
using System.Text;
using BraroLio.Tests.Hub;
using Newtonsoft.Json.Linq;

namespace BraroLio.Tests.RestServices;

/// <summary>
/// Starts the REST services stand-in (stubs/RestServices) on a free port with its example data,
/// then the stand-in cloud and the hub with the README's example config pointed at it, plus the
/// connectors and structures the failure tests need: wrong or missing credentials, and a category
/// (or request URL) that does not exist.
/// </summary>
public class RestServicesFixture : HubFixture, IDisposable
{
    private readonly Process _standIn;

    public RestServicesFixture() : this(StartStandIn())
    {
    }

    private RestServicesFixture((Process process, string configFile) standIn) : base(standIn.configFile)
    {
        _standIn = standIn.process;
        // The hub adds the fetched connectors one after the other; connector 10 comes last.
        WaitUntil(() => !Command("ConnectConnector", 10)["ErrorMessage"].ToString().Contains("has not been retrieved"), "the hub to add every connector");
    }

    private static (Process, string) StartStandIn()
    {
        var port = FreePort();
        var process = StartBuilt("stubs/RestServices", "BraroLio.RestServicesStandIn.dll",
            $"--urls http://127.0.0.1:{port} --DataFile {Path.Combine(Root, "stubs/RestServices/example-data.json")}", new StringBuilder());
        using (var http = new HttpClient())
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    http.GetAsync($"http://127.0.0.1:{port}/").Wait();
                    break;
                }
                catch (Exception) when (stopwatch.Elapsed.TotalSeconds < 60)
                {
                    Thread.Sleep(250);
                }
            }
        }

        var config = JArray.Parse(File.ReadAllText(Path.Combine(Root, "stubs/Cloud/restservices-config.json")).Replace("127.0.0.1:5180", $"127.0.0.1:{port}"));
        JObject Variant(int index, int id, string property, string value)
        {
            var connector = (JObject)config[index].DeepClone();
            connector["Id"] = id;
            if (value == null)
                ((JObject)connector["Properties"]).Remove(property);
            else
                connector["Properties"][property] = value;
            return connector;
        }
        var variants = new[]
        {
            Variant(0, 5, "password", "wrong"), Variant(0, 6, "host", null), Variant(1, 7, "token", null),
            Variant(1, 8, "token", "wrong"), Variant(2, 9, "token", "wrong"), Variant(3, 10, "clientSecret", "wrong")
        };
        for (var index = 0; index < 4; index++)
        {
            var properties = index == 3 ? new JObject { ["requestUrl"] = "" } : new JObject { ["category"] = "Unknown.category" };
            ((JArray)config[index]["ConnectorDataStructures"]).Add(new JObject
            {
                ["Id"] = (index + 1) * 10 + 9, ["Type"] = 1, ["Properties"] = properties,
                ["DataStructure"] = new JObject { ["Id"] = (index + 1) * 100 + 19, ["Name"] = "Unknown", ["Columns"] = new JArray() }
            });
        }
        foreach (var variant in variants)
            config.Add(variant);

        var configFile = Path.Combine(Path.GetTempPath(), $"restservices-config-{port}.json");
        File.WriteAllText(configFile, config.ToString());
        return (process, configFile);
    }

    public new void Dispose()
    {
        base.Dispose();
        if (!_standIn.HasExited)
            _standIn.Kill(true);
    }
}
