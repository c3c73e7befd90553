// Stand-in for the Genesys Cloud API and its notification websockets, as the Genesys connector
// calls them: the client-credentials token (POST /oauth/token, Basic credentials), the
// routing queues, notification channels and their subscriptions, the conversation aggregates and
// queue observations queries (all with the bearer token it issued), and one websocket per channel
// that pushes, for each topic subscribed to the channel, the queue's observations and the details
// of its waiting conversations whenever they change, plus a heartbeat. Every answer is made from
// the data file it is given (DataFile), read anew each time, so editing the file changes the
// answers and the pushed notifications. Each request is written to stdout with its client.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BraroLio.GenesysCloudStandIn;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var dataFile = Path.GetFullPath(app.Configuration["DataFile"]);
var pushInterval = TimeSpan.FromSeconds(app.Configuration.GetValue("PushSeconds", 1.0));
var heartbeatInterval = TimeSpan.FromSeconds(app.Configuration.GetValue("HeartbeatSeconds", 30.0));
var started = DateTime.UtcNow;
var tokens = new ConcurrentDictionary<string, (string Client, DateTime Expires)>();
var channels = new ConcurrentDictionary<string, Channel>();
const int topicLimit = 1000;
const string topicPrefix = "v2.analytics.queues.";

JsonObject Data() => JsonNode.Parse(File.ReadAllText(dataFile), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).AsObject();
IEnumerable<JsonNode> Queues() => Data()["queues"].AsArray();
IResult Error(int status, string code, string message) => Results.Json(new { message, code, status }, statusCode: status);

app.UseWebSockets();

// Each request is written with the client whose token it carries. The API answers only a bearer
// token it issued that has not expired.
app.Use(async (context, next) =>
{
    var header = context.Request.Headers.Authorization.ToString();
    var known = header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out var token) && token.Expires > DateTime.UtcNow;
    var client = known ? tokens[header[7..]].Client : "-";
    context.Items["client"] = client;
    Console.WriteLine($"[genesys] {client} {context.Request.Method} {context.Request.Host}{context.Request.Path}{context.Request.QueryString}");
    if (context.Request.Path.StartsWithSegments("/api/v2") && !known)
    {
        await Error(401, "bad.credentials", "Invalid login credentials.").ExecuteAsync(context);
        return;
    }
    await next();
});

app.MapPost("/oauth/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credentials")
        return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);

    // Basic base64("id:secret"), the client as the data file lists it.
    var header = request.Headers.Authorization.ToString();
    var credentials = header.StartsWith("Basic ") ? Encoding.Latin1.GetString(Convert.FromBase64String(header[6..])).Split(':', 2) : null;
    var data = Data();
    if (credentials?.Length != 2 || !data["clients"].AsArray().Any(c => (string)c["id"] == credentials[0] && (string)c["secret"] == credentials[1]))
        return Results.Json(new { error = "invalid_client", description = "client not found", error_description = "client not found" }, statusCode: 401);

    var seconds = (int?)data["tokenSeconds"] ?? 86400;
    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)).Replace('+', '-').Replace('/', '_');
    tokens[token] = (credentials[0], DateTime.UtcNow.AddSeconds(seconds));
    return Results.Json(new { access_token = token, token_type = "bearer", expires_in = seconds });
});

app.MapGet("/api/v2/routing/queues", (int? pageSize, int? pageNumber) =>
{
    var size = pageSize ?? 25;
    var number = pageNumber ?? 1;
    var queues = Queues().ToList();
    var entities = queues.Skip((number - 1) * size).Take(size)
        .Select(queue => new JsonObject { ["id"] = (string)queue["id"], ["name"] = (string)queue["name"] });
    return Results.Json(new { entities, pageSize = size, pageNumber = number, total = queues.Count, pageCount = (queues.Count + size - 1) / size });
});

app.MapPost("/api/v2/notifications/channels", (HttpContext context) =>
{
    var channel = new Channel($"streaming-0-{Guid.NewGuid():N}", (string)context.Items["client"], DateTime.UtcNow.AddHours(24));
    channels[channel.Id] = channel;
    var request = context.Request;
    return Results.Json(new { connectUri = $"wss://{request.Host}/channels/{channel.Id}", id = channel.Id, expires = channel.Expires });
});

// Adds topics to the channel's subscriptions (a queue's observations or observation details).
app.MapPost("/api/v2/notifications/channels/{id}/subscriptions", async (string id, HttpRequest request) =>
{
    if (!channels.TryGetValue(id, out var channel))
        return Error(404, "not.found", $"Channel {id} not found");

    var topics = (await JsonNode.ParseAsync(request.Body)).AsArray().Select(topic => (string)topic["id"]).ToList();
    var invalid = topics.FirstOrDefault(topic => QueueOfTopic(topic) == null);
    if (invalid != null)
        return Error(400, "bad.request", $"Invalid topic {invalid}");

    lock (channel)
    {
        if (channel.Topics.Union(topics).Count() > topicLimit)
            return Error(400, "bad.request", $"A channel takes at most {topicLimit} topics");
        channel.Topics.UnionWith(topics);
        Console.WriteLine($"[genesys] channel {id} ({channel.Client}): {channel.Topics.Count} topics");
        return Results.Json(new { entities = channel.Topics.Select(topic => new { id = topic }) });
    }
});

app.MapDelete("/api/v2/notifications/channels/{id}/subscriptions", (string id) =>
{
    if (!channels.TryGetValue(id, out var channel))
        return Error(404, "not.found", $"Channel {id} not found");
    lock (channel)
        channel.Topics.Clear();
    Console.WriteLine($"[genesys] channel {id} ({channel.Client}): 0 topics");
    return Results.NoContent();
});

// Per queue that passes the filter (grouped by queue), the requested metrics the data file gives
// for it, for the interval asked.
app.MapPost("/api/v2/analytics/conversations/aggregates/query", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body)).AsObject();
    var interval = ((string)body["interval"])?.Split('/');
    if (interval?.Length != 2 || !DateTime.TryParse(interval[0], CultureInfo.InvariantCulture, out var from)
        || !DateTime.TryParse(interval[1], CultureInfo.InvariantCulture, out var to) || from >= to)
        return Error(400, "bad.request", "The interval must be an ISO-8601 interval start/end");
    if (body["groupBy"]?.AsArray().Select(by => (string)by).SequenceEqual(new[] { "queueId" }) != true)
        return Error(400, "bad.request", "Only groupBy [queueId] is served here");

    var metrics = body["metrics"].AsArray().Select(metric => (string)metric).ToList();
    var results = new JsonArray();
    foreach (var queue in Queues().Where(queue => Matches(body["filter"], queue)))
    {
        var historic = queue["historic"]?.AsObject();
        var found = metrics.Where(metric => historic?[metric] != null)
            .Select(metric => (JsonNode)new JsonObject { ["metric"] = metric, ["stats"] = historic[metric].DeepClone() }).ToArray();
        if (found.Length == 0) continue;
        results.Add(new JsonObject
        {
            ["group"] = Group(queue),
            ["data"] = new JsonArray(new JsonObject { ["interval"] = (string)body["interval"], ["metrics"] = new JsonArray(found) })
        });
    }
    return Results.Json(new JsonObject { ["results"] = results });
});

// The requested observation metrics of the queues the filter names, and the ids the data file
// maps to each system presence.
app.MapPost("/api/v2/analytics/queues/observations/query", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body)).AsObject();
    if (body["filter"] == null)
        return Error(400, "bad.request", "A filter is required");
    var metrics = body["metrics"].AsArray().Select(metric => (string)metric).ToList();
    var results = new JsonArray(Queues().Where(queue => Matches(body["filter"], queue)).Select(queue => (JsonNode)new JsonObject
    {
        ["group"] = Group(queue),
        ["data"] = new JsonArray(metrics.Select(metric => (JsonNode)new JsonObject
        {
            ["metric"] = metric,
            ["stats"] = new JsonObject { ["count"] = Observation(queue, metric) }
        }).ToArray())
    }).ToArray());
    return Results.Json(new JsonObject { ["systemToOrganizationMappings"] = Data()["presences"]?.DeepClone(), ["results"] = results });
});

// The channel's websocket: pushes each subscribed topic's notification when it differs from the
// last one pushed on this socket, and a heartbeat every HeartbeatSeconds.
app.Map("/channels/{id}", async (string id, HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest || !channels.TryGetValue(id, out var channel))
    {
        context.Response.StatusCode = 404;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var sending = new SemaphoreSlim(1);
    var closed = ReceiveUntilClosed(socket, sending);
    var sent = new Dictionary<string, string>();
    var lastHeartbeat = DateTime.UtcNow;
    Console.WriteLine($"[genesys] channel {id} ({channel.Client}): websocket open");

    while (!closed.IsCompleted)
    {
        var messages = new List<string>();
        try
        {
            string[] topics;
            lock (channel)
                topics = channel.Topics.ToArray();
            var queues = Queues().ToDictionary(queue => (string)queue["id"]);
            foreach (var topic in topics)
            {
                if (!queues.TryGetValue(QueueOfTopic(topic), out var queue)) continue;
                var message = Notification(topic, queue).ToJsonString();
                if (sent.TryGetValue(topic, out var last) && last == message) continue;
                sent[topic] = message;
                messages.Add(message);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // The data file is being written; the next round reads it again.
        }

        if (DateTime.UtcNow - lastHeartbeat >= heartbeatInterval)
        {
            lastHeartbeat = DateTime.UtcNow;
            messages.Add(new JsonObject { ["topicName"] = "channel.metadata", ["eventBody"] = new JsonObject { ["message"] = "WebSocket Heartbeat" } }.ToJsonString());
        }

        if (!await Send(socket, sending, messages)) break;
        if (messages.Count > 0)
            Console.WriteLine($"[genesys] channel {id} ({channel.Client}): pushed {messages.Count} notifications");
        await Task.WhenAny(closed, Task.Delay(pushInterval));
    }

    await closed;
    Console.WriteLine($"[genesys] channel {id} ({channel.Client}): websocket closed");
});

app.Run();

// "v2.analytics.queues.{id}.observations" or "...observations.details" gives the queue id.
string QueueOfTopic(string topic)
{
    if (topic == null || !topic.StartsWith(topicPrefix)) return null;
    foreach (var suffix in new[] { ".observations.details", ".observations" })
    {
        if (topic.EndsWith(suffix) && topic.Length > topicPrefix.Length + suffix.Length)
            return topic[topicPrefix.Length..^suffix.Length];
    }
    return null;
}

string MediaType(JsonNode queue) => (string)queue["mediaType"] ?? "voice";

JsonObject Group(JsonNode queue) => new() { ["queueId"] = (string)queue["id"], ["mediaType"] = MediaType(queue) };

// A filter {type: and|or, predicates: [{dimension, value}], clauses: [filter...]} against a queue's
// queueId and mediaType; no filter matches every queue.
bool Matches(JsonNode filter, JsonNode queue)
{
    if (filter == null) return true;
    var outcomes = (filter["predicates"]?.AsArray() ?? new JsonArray())
        .Select(predicate => (string)predicate["dimension"] switch
        {
            "queueId" => (string)queue["id"] == (string)predicate["value"],
            "mediaType" => MediaType(queue) == (string)predicate["value"],
            _ => false
        })
        .Concat((filter["clauses"]?.AsArray() ?? new JsonArray()).Select(clause => Matches(clause, queue)))
        .ToList();
    return (string)filter["type"] == "or" ? outcomes.Any(x => x) : outcomes.All(x => x);
}

// The queue's waiting conversations, longest waiting first. A "since" of the form hh:mm:ss is
// that long before the stand-in started; otherwise it is a date and time.
List<(DateTime Since, string ConversationId)> Waiting(JsonNode queue) =>
    (queue["waiting"]?.AsArray() ?? new JsonArray())
    .Select(waiting => ((string)waiting["since"], (string)waiting["conversationId"]))
    .Select(w => (TimeSpan.TryParse(w.Item1, CultureInfo.InvariantCulture, out var ago)
        ? started - ago
        : DateTime.Parse(w.Item1, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal), w.Item2))
    .OrderBy(w => w.Item1)
    .ToList();

// oWaiting counts the waiting conversations; the other observation metrics come from "realtime".
int Observation(JsonNode queue, string metric) =>
    metric == "oWaiting" ? Waiting(queue).Count : (int?)queue["realtime"]?[metric] ?? 0;

JsonObject Notification(string topic, JsonNode queue)
{
    if (topic.EndsWith(".details"))
    {
        var data = new JsonObject { ["metric"] = "oWaiting" };
        var waiting = Waiting(queue);
        if (waiting.Count > 0)
            data["observations"] = new JsonArray(waiting.Select(w => (JsonNode)new JsonObject
            {
                ["observationDate"] = w.Since.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                ["conversationId"] = w.ConversationId
            }).ToArray());
        return new JsonObject
        {
            ["topicName"] = topic,
            ["eventBody"] = new JsonObject { ["results"] = new JsonArray(new JsonObject { ["group"] = Group(queue), ["data"] = data }) }
        };
    }

    var metrics = new[] { "oActiveUsers", "oAlerting", "oInteracting", "oMemberUsers", "oOffQueueUsers", "oOnQueueUsers", "oUserPresences", "oUserRoutingStatuses", "oWaiting" }
        .Where(metric => metric == "oWaiting" || queue["realtime"]?[metric] != null)
        .Select(metric => (JsonNode)new JsonObject { ["metric"] = metric, ["stats"] = new JsonObject { ["count"] = Observation(queue, metric) } })
        .ToArray();
    return new JsonObject
    {
        ["topicName"] = topic,
        ["eventBody"] = new JsonObject { ["group"] = Group(queue), ["data"] = new JsonArray(new JsonObject { ["metrics"] = new JsonArray(metrics) }) }
    };
}

async Task<bool> Send(WebSocket socket, SemaphoreSlim sending, List<string> messages)
{
    await sending.WaitAsync();
    try
    {
        foreach (var message in messages)
        {
            if (socket.State != WebSocketState.Open) return false;
            await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        return true;
    }
    catch (WebSocketException)
    {
        return false;
    }
    finally
    {
        sending.Release();
    }
}

// Reads until the client closes, then answers the close with the client's own status.
async Task ReceiveUntilClosed(WebSocket socket, SemaphoreSlim sending)
{
    var buffer = new byte[4096];
    try
    {
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType != WebSocketMessageType.Close) continue;
            await sending.WaitAsync();
            try
            {
                await socket.CloseOutputAsync(result.CloseStatus ?? WebSocketCloseStatus.Empty, result.CloseStatusDescription, CancellationToken.None);
            }
            finally
            {
                sending.Release();
            }
            return;
        }
    }
    catch (WebSocketException)
    {
    }
}

namespace BraroLio.GenesysCloudStandIn
{
    /// <summary>
    /// A notification channel, the client that made it and the topics subscribed to it.
    /// </summary>
    public record Channel(string Id, string Client, DateTime Expires)
    {
        public HashSet<string> Topics { get; } = new();
    }
}
