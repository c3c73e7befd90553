// Stand-in for the outside REST services that the MiCC, MyConnect Telepo, Univerge Blue
// and PureRest connectors call: an OAuth2 token endpoint that issues expiring bearer
// tokens, and the data endpoints of each service, which check their credentials (bearer token,
// "t" query value, "token" header) and answer with the rows of the data file given by --DataFile
// (example-data.json). The generic PureRest connector is pointed at the token endpoint and a MiCC
// list. The data file holds:
//   oauth2: tokenLifetimeSeconds, users [{username, password}], clients [{clientId, clientSecret}]
//   micc: queues, queueStates, agentStates (the items of each list)
//   myConnect: tokens [{token, domain, userName}], domains {domain: {queues, attendantGroups {userName: groups}}}
//   univergeBlue: tokens [token], queues, queueStatus, globalStatistics, queueStatistics, agentStatus, ivrStatistics
// A section or list missing from the data file is answered with 404.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = JsonNode.Parse(File.ReadAllText(app.Configuration["DataFile"]));
var issuedTokens = new ConcurrentDictionary<string, DateTime>();

// Gives a copy of a node of the data file, or null when the file does not have it.
JsonNode Copy(JsonNode node) => node?.DeepClone();
IResult Answer(JsonNode node) => node == null ? Results.NotFound() : Results.Content(node.ToJsonString(), "application/json");
IResult Unauthorized(HttpContext context, string scheme)
{
    context.Response.Headers.WWWAuthenticate = scheme;
    return Results.StatusCode(StatusCodes.Status401Unauthorized);
}

// OAuth2 token endpoint (form body): the password grant checks a user, the client_credentials grant
// a client of the "oauth2" section; the token lives for its tokenLifetimeSeconds.
app.MapPost("/authorizationserver/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var oauth2 = data["oauth2"];
    bool Matches(string list, string idKey, string secretKey, string id, string secret) =>
        (oauth2?[list]?.AsArray() ?? new JsonArray()).Any(x => (string)x[idKey] == id && (string)x[secretKey] == secret);

    switch ((string)form["grant_type"])
    {
        case "password":
            if (!Matches("users", "username", "password", form["username"], form["password"]))
                return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
            break;
        case "client_credentials":
            if (!Matches("clients", "clientId", "clientSecret", form["client_id"], form["client_secret"]))
                return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
            break;
        default:
            return Results.Json(new { error = "unsupported_grant_type" }, statusCode: StatusCodes.Status400BadRequest);
    }

    var lifetime = (int)oauth2["tokenLifetimeSeconds"];
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    issuedTokens[token] = DateTime.UtcNow.AddSeconds(lifetime);
    return Results.Json(new { access_token = token, token_type = "bearer", expires_in = lifetime });
});

// MiCC: the bearer token must be one this server issued and not yet expired; lists come in the
// HAL envelope with the rows under _embedded.items.
IResult Micc(HttpContext context, string list)
{
    var header = (string)context.Request.Headers.Authorization;
    var token = header?.StartsWith("Bearer ") == true ? header.Substring(7) : null;
    if (token == null || !issuedTokens.TryGetValue(token, out var expires) || expires <= DateTime.UtcNow)
        return Unauthorized(context, "Bearer error=\"invalid_token\"");

    var items = Copy(data["micc"]?[list]);
    if (items == null)
        return Results.NotFound();
    return Answer(new JsonObject
    {
        ["_links"] = new JsonObject { ["self"] = new JsonObject { ["href"] = context.Request.Path.Value } },
        ["count"] = items.AsArray().Count,
        ["_embedded"] = new JsonObject { ["items"] = items }
    });
}
app.MapGet("/miccsdk/api/v1/queues", (HttpContext context) => Micc(context, "queues"));
app.MapGet("/miccsdk/api/v1/queues/state", (HttpContext context) => Micc(context, "queueStates"));
app.MapGet("/miccsdk/api/v1/agents/states", (HttpContext context) => Micc(context, "agentStates"));

// MyConnect Telepo: the "t" query value must be a token of the domain in the path (and, for the
// attendant groups, of the user in the path).
bool TelepoToken(HttpRequest request, string domain, string userName) =>
    (data["myConnect"]?["tokens"]?.AsArray() ?? new JsonArray()).Any(x => (string)x["token"] == (string)request.Query["t"]
        && (string)x["domain"] == domain && (userName == null || (string)x["userName"] == userName));
app.MapGet("/api/queue/statistics/v1/list/{domain}", (HttpContext context, string domain) =>
    !TelepoToken(context.Request, domain, null) ? Unauthorized(context, "Token")
        : Answer(Copy(data["myConnect"]["domains"]?[domain]?["queues"]) is { } queues ? new JsonObject { ["queue"] = queues } : null));
app.MapGet("/api/user/acd-attendant-group/{domain}/{userName}", (HttpContext context, string domain, string userName) =>
    !TelepoToken(context.Request, domain, userName) ? Unauthorized(context, "Token")
        : Answer(Copy(data["myConnect"]["domains"]?[domain]?["attendantGroups"]?[userName]) is { } groups ? new JsonObject { ["groups"] = groups } : null));

// Univerge Blue: the "token" header must be one of the data file's tokens. The queue listing is a
// bare array, the other lists are wrapped in an object under their own name.
void Univerge(string path, string list, string wrapper) => app.MapGet(path, (HttpContext context) =>
{
    if (!(data["univergeBlue"]?["tokens"]?.AsArray() ?? new JsonArray()).Any(x => (string)x == (string)context.Request.Headers["token"]))
        return Unauthorized(context, "Token");
    var rows = Copy(data["univergeBlue"][list]);
    return Answer(rows == null || wrapper == null ? rows : new JsonObject { [wrapper] = rows });
});
Univerge("/API/v2/listings/queues", "queues", null);
Univerge("/API/v2/realtime/status/queues", "queueStatus", "QueueStatus");
Univerge("/API/v2/realtime/statistics/global", "globalStatistics", "GlobalStatistics");
Univerge("/API/v2/realtime/statistics/queues", "queueStatistics", "QueueStatistics");
Univerge("/API/v1/realtime/status/agents", "agentStatus", "AgentStatus");
Univerge("/API/v2/realtime/statistics/ivrs", "ivrStatistics", "IvrStatistics");

app.Run();
