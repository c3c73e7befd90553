// Stand-in for the ICWS web API of the telephony server that the GenesysPureConnect connector
// polls. It serves only the calls that connector makes, from the data file given with
// --DataFile (read anew on every call, so a change to it shows in the next answer): the login
// checks the user and password and opens a session with a csrf token and a cookie, which every
// later call must send; the configuration lists are paged by the Range header; a status
// subscription is recorded and queues a message with the subscribed users' statuses, after any
// messages of the data file's "otherMessages", which the messages call hands out once. Each call
// is logged on stdout as "[icws] <user> <method> <path> <status>".
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var dataFile = app.Configuration["DataFile"] ?? throw new ArgumentException("--DataFile is required");
var sessions = new ConcurrentDictionary<string, Session>();

JsonObject Data() => JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();

app.Use(async (context, next) =>
{
    await next();
    var user = context.Items["user"] as string ?? "-";
    Console.WriteLine($"[icws] {user} {context.Request.Method} {context.Request.Path} {context.Response.StatusCode}");
});

// Login: the user and password must match an account of the data file.
app.MapPost("/icws/connection", async (HttpContext context) =>
{
    var body = await JsonNode.ParseAsync(context.Request.Body);
    var userId = (string)body?["userID"];
    var password = (string)body?["password"];
    context.Items["user"] = userId;
    var account = Data()["accounts"]!.AsArray().FirstOrDefault(x => (string)x!["userID"] == userId && (string)x["password"] == password);
    if (account == null)
        return Results.Json(new { message = "Unknown user or wrong password" }, statusCode: 400);

    var session = new Session(userId, Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
    var sessionId = Random.Shared.NextInt64(1_000_000_000, 9_999_999_999).ToString();
    sessions[sessionId] = session;
    context.Response.Headers.SetCookie = $"icws_{sessionId}={session.Cookie}; Path=/icws/{sessionId}; HttpOnly";
    return Results.Json(new { csrfToken = session.CsrfToken, sessionId, userID = userId, userDisplayName = (string)account["displayName"], icServer = context.Request.Host.Host, alternateHostList = Array.Empty<string>() }, statusCode: 201);
});

// Every call inside a session needs its csrf token header and its cookie.
Session Check(HttpContext context, string sessionId)
{
    if (!sessions.TryGetValue(sessionId, out var session))
        return null;
    context.Items["user"] = session.UserId;
    var cookies = context.Request.Headers.Cookie.ToString().Split(';', StringSplitOptions.TrimEntries);
    if (context.Request.Headers["ININ-ICWS-CSRF-Token"] != session.CsrfToken || !cookies.Contains($"icws_{sessionId}={session.Cookie}"))
        return null;
    return session;
}

// A page of skills, users or workgroups: the items of "Range: items=a-b" (all without it), each with
// only the fields of ?select=, and the total of the list.
app.MapGet("/icws/{sessionId}/configuration/{list}", (HttpContext context, string sessionId, string list) =>
{
    if (Check(context, sessionId) == null)
        return Results.Unauthorized();
    var items = Data()[list]?.AsArray();
    if (items == null)
        return Results.NotFound();

    var first = 0;
    var last = items.Count - 1;
    var range = context.Request.Headers.Range.ToString();
    if (range.StartsWith("items="))
    {
        var bounds = range["items=".Length..].Split('-');
        first = int.Parse(bounds[0]);
        last = Math.Min(last, int.Parse(bounds[1]));
    }

    var select = context.Request.Query["select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
    var page = new JsonArray();
    for (var index = first; index <= last; index++)
    {
        var item = new JsonObject();
        foreach (var field in items[index]!.AsObject())
            if (select.Length == 0 || select.Contains(field.Key))
                item[field.Key] = field.Value?.DeepClone();
        page.Add(item);
    }

    context.Response.Headers.ContentRange = $"items {first}-{Math.Max(first, last)}/{items.Count}";
    return Results.Json(new JsonObject { ["items"] = page, ["totalItemCount"] = items.Count });
});

// The status subscription: the watched users' statuses, with the asked properties, are queued as
// one full (not delta) message, after the data file's "otherMessages" (as of other subscriptions).
app.MapPut("/icws/{sessionId}/messaging/subscriptions/status/user-statuses", async (HttpContext context, string sessionId) =>
{
    var session = Check(context, sessionId);
    if (session == null)
        return Results.Unauthorized();
    var body = await JsonNode.ParseAsync(context.Request.Body);
    var userIds = body!["userIds"]!.AsArray().Select(x => (string)x).ToList();
    var properties = body["userStatusProperties"]!.AsArray().Select(x => (string)x).ToList();

    var statuses = new JsonArray();
    foreach (var status in Data()["userStatuses"]!.AsArray().Where(x => userIds.Contains((string)x!["userId"])))
    {
        var item = new JsonObject();
        foreach (var field in status!.AsObject().Where(x => properties.Contains(x.Key)))
            item[field.Key] = field.Value?.DeepClone();
        statuses.Add(item);
    }

    foreach (var message in Data()["otherMessages"]?.AsArray() ?? new JsonArray())
        session.Messages.Enqueue(message!.DeepClone().AsObject());
    session.Messages.Enqueue(new JsonObject { ["isDelta"] = false, ["userStatusList"] = statuses });
    return Results.NoContent();
});

// The queued messages, each handed out once.
app.MapGet("/icws/{sessionId}/messaging/messages", (HttpContext context, string sessionId) =>
{
    var session = Check(context, sessionId);
    if (session == null)
        return Results.Unauthorized();
    var messages = new JsonArray();
    while (session.Messages.TryDequeue(out var message))
        messages.Add(message);
    return Results.Json(messages);
});

app.Run();

record Session(string UserId, string CsrfToken, string Cookie)
{
    public ConcurrentQueue<JsonObject> Messages { get; } = new();
}
