// STAND-IN: the SyroRio web API, realtime hub and website, for trying the companion on this
// machine. It is not the real service: state lives in memory, it binds to 127.0.0.1 only.
//
//   dotnet run --project stubs/SyroRio.StandIn -- [--Port 5080] [--TokenLifetimeSeconds 3600] [--Contests file.json]
//
// Website:  GET /  and  GET /pair (mints a one-time code and shows its syrorio://pair/CODE link)
// API:      POST /api/companion/pair/redeem, POST /api/companion/token/refresh,
//           GET /api/companion/contests/active, POST /api/companion/launches (printed)
// Hub:      /hubs/companion (Subscribe(contestId); the server pushes ServerAssigned)
// Control:  POST /control/assign {contestId, matchId, ipAddress, gamePort}; POST /control/revoke
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration.GetValue("Port", 5080)}");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddSignalR();
var app = builder.Build();

var lifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("TokenLifetimeSeconds", 3600));
var signingKey = RandomNumberGenerator.GetBytes(32);
var pairingCodes = new ConcurrentDictionary<string, DateTimeOffset>();
var refreshTokens = new ConcurrentDictionary<string, string>();
var contestFile = app.Configuration["Contests"] ?? Path.Combine(AppContext.BaseDirectory, "contests.json");
var started = DateTimeOffset.UtcNow;
var contests = JsonSerializer.Deserialize<ContestEntry[]>(File.ReadAllText(contestFile), JsonSerializerOptions.Web)!
    .Select(c => new
    {
        c.Id,
        c.Title,
        StartsAtUtc = started.AddMinutes(c.StartsInMinutes),
        EndsAtUtc = started.AddMinutes(c.StartsInMinutes + c.LastsMinutes),
    })
    .ToArray();

object Issue(string device)
{
    var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
    var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { sub = device, exp = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds() }));
    var signature = Base64Url(HMACSHA256.HashData(signingKey, Encoding.ASCII.GetBytes($"{header}.{payload}")));
    var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    refreshTokens[refresh] = device;
    Console.WriteLine($"Issued a token for device {device}, valid {lifetime.TotalSeconds:0} s.");
    return new { token = $"{header}.{payload}.{signature}", refreshToken = refresh };
}

// The device named by a valid, unexpired bearer token (header, or access_token for the hub's sockets).
string? DeviceOf(HttpContext context)
{
    var auth = context.Request.Headers.Authorization.ToString();
    var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : context.Request.Query["access_token"].ToString();
    var parts = token.Split('.');
    if (parts.Length != 3) return null;
    var expected = Base64Url(HMACSHA256.HashData(signingKey, Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}")));
    if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(parts[2]))) return null;
    using var payload = JsonDocument.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(parts[1]));
    var exp = DateTimeOffset.FromUnixTimeSeconds(payload.RootElement.GetProperty("exp").GetInt64());
    return exp > DateTimeOffset.UtcNow ? payload.RootElement.GetProperty("sub").GetString() : null;
}

app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/hubs") && DeviceOf(context) is null)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapGet("/", () => Results.Content(
    "<html><body><h1>SyroRio (stand-in)</h1><p><a href=\"/pair\">Pair a device</a></p></body></html>", "text/html"));

app.MapGet("/pair", () =>
{
    var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
    pairingCodes[code] = DateTimeOffset.UtcNow.AddMinutes(10);
    Console.WriteLine($"Pairing code {code} minted.");
    return Results.Content(
        $"<html><body><h1>Pair this device</h1><p><a id=\"pair\" href=\"syrorio://pair/{code}\">syrorio://pair/{code}</a></p></body></html>",
        "text/html");
});

app.MapPost("/api/companion/pair/redeem", (CodeRequest request) =>
{
    if (!pairingCodes.TryRemove(request.Code ?? "", out var expires) || expires < DateTimeOffset.UtcNow)
    {
        Console.WriteLine($"Pairing code {request.Code} refused.");
        return Results.NotFound();
    }
    return Results.Ok(Issue(Guid.NewGuid().ToString("N")[..8]));
});

app.MapPost("/api/companion/token/refresh", (RefreshRequest request) =>
{
    // Each refresh token works once; the answer carries its replacement.
    if (!refreshTokens.TryRemove(request.RefreshToken ?? "", out var device))
    {
        Console.WriteLine("Refresh refused: unknown or revoked refresh token.");
        return Results.Unauthorized();
    }
    return Results.Ok(Issue(device));
});

app.MapGet("/api/companion/contests/active", () => contests.Where(c => c.EndsAtUtc > DateTimeOffset.UtcNow));

app.MapPost("/api/companion/launches", (HttpContext context, JsonElement report) =>
{
    if (DeviceOf(context) is not { } device) return Results.Unauthorized();
    Console.WriteLine($"Launch report from device {device}: {report.GetRawText()}");
    return Results.NoContent();
});

app.MapPost("/control/assign", async (Assignment assignment, IHubContext<CompanionHub> hub) =>
{
    await hub.Clients.Group(assignment.ContestId).SendAsync("ServerAssigned", assignment);
    Console.WriteLine($"Assignment {assignment} pushed to contest {assignment.ContestId}.");
    return Results.Accepted();
});

app.MapPost("/control/revoke", () =>
{
    var revoked = refreshTokens.Count;
    refreshTokens.Clear();
    Console.WriteLine($"Revoked {revoked} refresh token(s).");
    return Results.Ok(new { revoked });
});

app.MapHub<CompanionHub>("/hubs/companion");
app.Run();

static string Base64Url(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);

internal sealed record ContestEntry(string Id, string Title, double StartsInMinutes, double LastsMinutes);
internal sealed record CodeRequest(string? Code);
internal sealed record RefreshRequest(string? RefreshToken);
internal sealed record Assignment(string ContestId, string MatchId, string IpAddress, int GamePort);

internal sealed class CompanionHub : Hub
{
    public async Task Subscribe(string contestId)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, contestId);
        Console.WriteLine($"Connection {Context.ConnectionId} subscribed to contest {contestId}.");
    }
}
