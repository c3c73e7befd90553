// Stand-in for the BraroLio cloud: a plain ASP.NET Core app that serves the SignalR hub the
// on-premise hub connects to, and lets a person or a test send the cloud's commands to that hub
// over HTTP. It is not the cloud: it keeps nothing but what it received, in memory.
using BraroLio.CloudStandIn;
using BraroLio.Shared.Cloudifiers;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Helpers;
using BraroLio.Shared.Wrappers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
var jsonSettings = new JsonSerializerSettings { Converters = { new DataTableJsonConverter(new JObjectWrapper()) } };

builder.Services.AddSingleton<CloudState>();
builder.Services.AddSignalR(options =>
    {
        options.MaximumParallelInvocationsPerClient = 4;
        // GetData answers carry their table twice (Data and RawData), far past the 32 KB default.
        options.MaximumReceiveMessageSize = null;
    })
    .AddNewtonsoftJsonProtocol(options =>
    {
        options.PayloadSerializerSettings.Converters.Add(new DataTableJsonConverter(new JObjectWrapper()));
        // Connector properties keep the names they have in the config file (e.g. PageSize).
        options.PayloadSerializerSettings.ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false } };
    });

var app = builder.Build();
var tenant = app.Configuration["Tenant"];
var apiKey = app.Configuration["ApiKey"];

// Only the configured tenant with the configured API key may connect to the hub.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api/v1/tenant")
        && (!context.Request.Path.StartsWithSegments($"/api/v1/tenant/{tenant}") || context.Request.Headers["x-api-key"] != apiKey))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next();
});

app.MapHub<CloudifierHub>("/api/v1/tenant/{tenant}/hubs/cloudifier");

// The commands with an answer, and the type the answer is read as.
var resultTypes = new Dictionary<string, Type>
{
    ["ConnectConnector"] = typeof(ConnectResult),
    ["GetData"] = typeof(GetDataResult),
    ["AddOrUpdateConnectorInConfig"] = typeof(ConfigUpdateResult),
    ["RemoveConnectorFromConfig"] = typeof(ConfigUpdateResult),
    ["AddOrUpdateConnectorDataStructureInConfig"] = typeof(ConfigUpdateResult),
    ["RemoveConnectorDataStructureFromConfig"] = typeof(ConfigUpdateResult)
};
var commands = resultTypes.Keys.Concat(new[] { "SetPreferredConnectorState", "StopCurrentMaster", "AbortConnection" }).ToHashSet();

// POST /api/commands/{command} with a JSON array of the command's arguments: the command is sent to
// the connected hub and its answer returned as JSON.
app.MapPost("/api/commands/{command}", async (string command, HttpRequest request, CloudState state, IHubContext<CloudifierHub> hubContext) =>
{
    if (!commands.Contains(command))
        return Results.NotFound($"Unknown command {command}");
    if (state.ConnectionId == null)
        return Results.Problem("No hub is connected", statusCode: StatusCodes.Status503ServiceUnavailable);

    using var reader = new StreamReader(request.Body);
    var body = await reader.ReadToEndAsync();
    var arguments = string.IsNullOrWhiteSpace(body) ? new JArray() : JArray.Parse(body);
    var client = hubContext.Clients.Client(state.ConnectionId);
    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

    if (!resultTypes.TryGetValue(command, out var resultType))
    {
        await client.SendCoreAsync(command, arguments.Cast<object>().ToArray(), timeout.Token);
        // The cloud refuses the hub after telling it why.
        if (command == "AbortConnection")
        {
            await Task.Delay(500);
            state.Connection?.Abort();
        }
        return Results.Content("{}", "application/json");
    }

    // The client result is read as its own type, so the DataTable converter reads the hub's data.
    var invoke = typeof(CloudState).GetMethod(nameof(CloudState.Invoke)).MakeGenericMethod(resultType);
    object result;
    try
    {
        result = await (Task<object>)invoke.Invoke(null, new object[] { client, command, arguments.Cast<object>().ToArray(), timeout.Token });
    }
    catch (Exception ex)
    {
        // The hub's handler failed: its error is the answer.
        Console.WriteLine($"[cloud] {command} failed: {ex.Message}");
        return Results.Problem(ex.Message, statusCode: StatusCodes.Status502BadGateway);
    }
    Console.WriteLine($"[cloud] {command} answered {JsonConvert.SerializeObject(result, jsonSettings)}");
    return Results.Content(JsonConvert.SerializeObject(result, jsonSettings), "application/json");
});

// POST /api/master with true or false: what CheckIfMaster answers from now on.
app.MapPost("/api/master", ([FromBody] bool master, CloudState state) =>
{
    state.Master = master;
    return Results.Json(new { master });
});

// What the hub has sent: its log lines, connector states and data.
app.MapGet("/api/logs", (CloudState state) => Results.Content(JsonConvert.SerializeObject(state.Logs.ToArray(), jsonSettings), "application/json"));
app.MapGet("/api/states", (CloudState state) => Results.Content(JsonConvert.SerializeObject(state.States.ToArray(), jsonSettings), "application/json"));
app.MapGet("/api/data", (CloudState state) => Results.Content(JsonConvert.SerializeObject(state.Data.ToArray(), jsonSettings), "application/json"));
app.MapGet("/api/status", (CloudState state) => Results.Json(new { connected = state.ConnectionId != null, master = state.Master, masterChecks = state.MasterChecks, configFetches = state.ConfigFetches }));

app.Run();
