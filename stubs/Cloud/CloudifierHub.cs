// Stand-in for the BraroLio cloud's cloudifier hub: answers what the on-premise hub invokes, and
// records and prints what it sends.
using System.Collections.Concurrent;
using System.Data;
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Models;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;

namespace BraroLio.CloudStandIn;

public class CloudState
{
    public string ConnectionId { get; set; }
    public HubCallerContext Connection { get; set; }
    public int MasterChecks;
    // The answer to CheckIfMaster, set by POST /api/master.
    public bool Master = true;
    public int ConfigFetches;
    public ConcurrentQueue<LogLine> Logs { get; } = new();
    public ConcurrentQueue<object> States { get; } = new();
    public ConcurrentQueue<object> Data { get; } = new();

    public static async Task<object> Invoke<T>(ISingleClientProxy client, string method, object[] arguments, CancellationToken cancellationToken)
    {
        return await client.InvokeCoreAsync<T>(method, arguments, cancellationToken);
    }
}

public class CloudifierHub : Hub
{
    private readonly CloudState _state;
    private readonly IConfiguration _configuration;

    public CloudifierHub(CloudState state, IConfiguration configuration)
    {
        _state = state;
        _configuration = configuration;
    }

    public override Task OnConnectedAsync()
    {
        _state.ConnectionId = Context.ConnectionId;
        _state.Connection = Context;
        Console.WriteLine($"[cloud] hub connected: {Context.ConnectionId}");
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception exception)
    {
        if (_state.ConnectionId == Context.ConnectionId)
            _state.ConnectionId = null;
        Console.WriteLine($"[cloud] hub disconnected: {Context.ConnectionId}");
        return base.OnDisconnectedAsync(exception);
    }

    public bool CheckIfMaster()
    {
        Interlocked.Increment(ref _state.MasterChecks);
        return _state.Master;
    }

    /// <summary>
    /// The connectors of the config file, read anew on every call.
    /// </summary>
    public IEnumerable<ConnectorDTO> GetConfig()
    {
        Interlocked.Increment(ref _state.ConfigFetches);
        var path = _configuration["ConfigFile"];
        return JsonConvert.DeserializeObject<List<ConnectorDTO>>(File.ReadAllText(path));
    }

    public void AddLog(LogLine logLine)
    {
        _state.Logs.Enqueue(logLine);
        Console.WriteLine($"[cloud] log {logLine.LogLevel}: {logLine.Message} {string.Join(", ", logLine.Args ?? Array.Empty<string>())}");
    }

    public void UpdateConnectorState(int connectorId, ConnectorState state)
    {
        _state.States.Enqueue(new { connectorId, state = state.ToString() });
        Console.WriteLine($"[cloud] connector {connectorId} is {state}");
    }

    public void UpdateData(int connectorId, int connectorDataStructureId, DataTable data)
    {
        _state.Data.Enqueue(new { connectorId, connectorDataStructureId, data });
        Console.WriteLine($"[cloud] data of connector {connectorId}, structure {connectorDataStructureId}: {data?.Rows.Count} rows");
    }

    public void UpdateDataJson(int connectorId, int connectorDataStructureId, string json)
    {
        _state.Data.Enqueue(new { connectorId, connectorDataStructureId, json });
        Console.WriteLine($"[cloud] json data of connector {connectorId}, structure {connectorDataStructureId}");
    }
}
