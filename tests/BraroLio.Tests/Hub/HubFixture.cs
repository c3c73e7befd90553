using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroLio.Tests.Hub;

/// <summary>
/// Starts the stand-in cloud with a config file and the built hub (its Program, Startup and
/// Modules folder) against it, as the README does, and sends the cloud's commands over HTTP.
/// </summary>
public class HubFixture : IDisposable
{
    /// <summary>
    /// Every project path given to StartBuilt is joined to this folder.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Picks the build configuration the tests themselves run from, so the started programs come
    /// from the same kind of build.
    /// </summary>
    public static readonly string Configuration = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";

    private readonly Process _cloud;
    private readonly Process _hub;
    /// <summary>
    /// Output events arrive on other threads, so every append and read locks this buffer.
    /// </summary>
    private readonly StringBuilder _output = new();
    public readonly HttpClient Http;

    /// <summary>What the stand-in cloud had served when it confirmed the hub as master.</summary>
    public int ConfigFetchesBeforeMaster;

    /// <summary>
    /// The README's example; the cloud confirms the hub as master only after it has asked twice.
    /// </summary>
    public HubFixture() : this(Path.Combine(Root, "stubs/Cloud/example-config.json"), true)
    {
    }

    protected HubFixture(string configFile, params string[] hubArguments) : this(configFile, false, hubArguments)
    {
    }

    /// <summary>
    /// The cloud must start first because the hub is given its address; with masterLater the cloud
    /// refuses master before the hub starts.
    /// </summary>
    private HubFixture(string configFile, bool masterLater, params string[] hubArguments)
    {
        var cloudPort = FreePort();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{cloudPort}"), Timeout = TimeSpan.FromSeconds(90) };

        _cloud = StartBuilt("stubs/Cloud", "BraroLio.CloudStandIn.dll",
            $"--urls http://127.0.0.1:{cloudPort} --ConfigFile {configFile}", _output);
        WaitUntil(() => Status() != null, "the stand-in cloud to start");
        if (masterLater)
            SetMaster(false);

        _hub = StartBuilt("src/OnPremiseConnectorHub", "OnPremiseConnectorHub.dll",
            $"--urls http://127.0.0.1:{FreePort()} --BaseUrl http://127.0.0.1:{cloudPort} " + string.Join(" ", hubArguments), _output);
        if (masterLater)
        {
            WaitUntil(() => Status()?["masterChecks"]?.Value<int>() >= 2, "the hub to ask twice whether it is master");
            // Read before SetMaster(true), so it counts only the fetches made while the hub was
            // not yet master.
            ConfigFetchesBeforeMaster = Status()["configFetches"].Value<int>();
            SetMaster(true);
        }
        WaitUntil(() => Status()?["configFetches"]?.Value<int>() > 0, "the hub to fetch its config");
        // The hub reports each connector of its config as Inactive just before it creates it.
        var ids = JArray.Parse(File.ReadAllText(configFile)).Select(x => x["Id"].Value<int>()).ToList();
        WaitUntil(() => ids.All(id => Received("states").Any(x => x["connectorId"].Value<int>() == id)), "the hub to create its connectors");
        Thread.Sleep(500);
    }

    private void SetMaster(bool master) =>
        Http.PostAsync("/api/master", new StringContent(master ? "true" : "false", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

    public JToken Status()
    {
        try
        {
            // Any failure, including a cloud not yet listening, gives null, so waiting conditions
            // use ?. and keep polling.
            return JToken.Parse(Http.GetStringAsync("/api/status").Result);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends a command of the cloud to the hub and gives back the hub's answer.
    /// </summary>
    public JToken Command(string command, params object[] arguments)
    {
        // The arguments go as a JSON array: Command("SetPreferredConnectorState", 9, 3) posts
        // [9,3], and Command("StopCurrentMaster") posts [].
        var body = new StringContent(JsonConvert.SerializeObject(arguments), Encoding.UTF8, "application/json");
        var response = Http.PostAsync($"/api/commands/{command}", body).Result;
        var text = response.Content.ReadAsStringAsync().Result;
        // A non-success answer throws with its status code, body and both processes' output.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"{command}: {(int)response.StatusCode} {text}\n{Output}");
        return JToken.Parse(text);
    }

    /// <summary>
    /// Parses GET /api/{what} as an array, such as "logs" or "states".
    /// </summary>
    public JArray Received(string what) => JArray.Parse(Http.GetStringAsync($"/api/{what}").Result);

    public string Output
    {
        get
        {
            lock (_output)
                return _output.ToString();
        }
    }

    public void WaitUntil(Func<bool> condition, string what, int seconds = 60)
    {
        var stopwatch = Stopwatch.StartNew();
        // A condition that is already true returns at once; otherwise it is checked every 250 ms,
        // and the limit is tested only after a false result.
        while (!condition())
        {
            if (stopwatch.Elapsed.TotalSeconds > seconds)
                throw new TimeoutException($"Waited {seconds} s for {what}\n{Output}");
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Starts a program of this repository from its build folder, its output collected.
    /// </summary>
    public static Process StartBuilt(string project, string assembly, string arguments, StringBuilder output)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"{assembly} {arguments}")
            {
                WorkingDirectory = Path.Combine(Root, project, "bin", Configuration, "net10.0"),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            }
        };
        // At end of stream e.Data is null, which appends only a line break.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public static int FreePort(string address = "127.0.0.1")
    {
        // Port 0 lets the system choose a free port, and the listener stops before returning so
        // the started program can bind it.
        var listener = new TcpListener(IPAddress.Parse(address), 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRoot()
    {
        // Walks up parent folders until one holds BraroLio.sln.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "BraroLio.sln")))
            directory = directory.Parent;
        return directory.FullName;
    }

    public void Dispose()
    {
        // Kill(true) ends each whole process tree, hub first, skipping processes that are null or
        // have already exited.
        foreach (var process in new[] { _hub, _cloud })
        {
            if (process != null && !process.HasExited)
                process.Kill(true);
        }
    }
}
