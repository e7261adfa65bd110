// Stand-in for the online service: a small local server on 127.0.0.1 that answers the requests ApiClient and the
// agent's WebSocket make (wire format: 002_TorraZoCore/src/Runtime/AgentWireProtocol.cs), so the project's code can
// run without the real service.
// Start: dotnet run --project stubs/TorraZo.StubBackend -- --urls http://127.0.0.1:5080 --email a@b.c --code CODE
// (the email and activation code may also come from the EMAIL and CODE environment variables).
// Its own control requests, under /control: approve a device-activation user code, set billing paid, push a message
// to a connected device, list the acks that came back.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Keeps all of its state in memory: sessions map random bearer tokens to the one fixed user,
// devices hold their token, MAC and version counters, and the shared gate lock guards device edits
// and relay claims. Device activation runs in three steps. Start creates a grant that lasts ten
// minutes, /control/approve marks it approved, and the next poll removes the grant, registers the
// device and issues a session. Relay election answers 402 until /control/billing-paid is called,
// then allows at most RelayLimit devices to hold a claim at once. A device's accepted socket is
// kept by its id so that /control pushes can reach it, and Connection lets only one send run at a
// time. Ack frames coming back are queued per device for /control/devices/{id}/acks.
var builder = WebApplication.CreateBuilder(args);
var email = builder.Configuration["email"] ?? throw new InvalidOperationException("--email is required");
var code = builder.Configuration["code"] ?? throw new InvalidOperationException("--code is required");
var app = builder.Build();
app.UseWebSockets();

const string UserId = "u1";
const int RelayLimit = 2;
var gate = new object();
var sessions = new ConcurrentDictionary<string, string>();
var devices = new ConcurrentDictionary<string, Device>();
var grants = new ConcurrentDictionary<string, Grant>();
var relayClaims = new HashSet<string>();
var sockets = new ConcurrentDictionary<string, Connection>();
var acks = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
var paid = false;

string NewToken() => RandomNumberGenerator.GetHexString(32, lowercase: true);
string? Str(JsonElement body, string name) =>
    body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
bool Authed(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.Ordinal) && sessions.ContainsKey(h[7..]);
string IssueSession()
{
    var token = NewToken();
    sessions[token] = UserId;
    return token;
}
Device Register(string? name, string? mac, string? broadcast)
{
    var device = new Device("dev-" + NewToken()[..12], name ?? "", mac ?? "", broadcast ?? "255.255.255.255", NewToken(), DateTimeOffset.UtcNow);
    devices[device.Id] = device;
    return device;
}
object DeviceJson(Device d) => new
{
    device_id = d.Id, alexa_endpoint_id = "endpoint-" + d.Id, name = d.Name, mac_address = d.Mac,
    broadcast_ip = d.Broadcast, device_token = d.Token, created_at = d.CreatedAt
};
IResult WithDevice(HttpRequest request, string id, Func<Device, IResult> answer) =>
    !Authed(request) ? Results.Unauthorized() : devices.TryGetValue(id, out var d) ? answer(d) : Results.NotFound();

app.MapPost("/auth/activate", (JsonElement body) =>
    Str(body, "email") == email && Str(body, "code") == code
        ? Results.Ok(new { session_token = IssueSession(), user_id = UserId, name = email.Split('@')[0] })
        : Results.Unauthorized());

app.MapPost("/device/register", (HttpRequest request, JsonElement body) =>
    Authed(request)
        ? Results.Json(new { device = DeviceJson(Register(Str(body, "name"), Str(body, "mac_address"), Str(body, "broadcast_ip"))) }, statusCode: 201)
        : Results.Unauthorized());

app.MapPost("/device-activation/start", (HttpRequest request) =>
{
    var grant = new Grant(NewToken(), $"{NewToken()[..4]}-{NewToken()[..4]}".ToUpperInvariant(), DateTimeOffset.UtcNow.AddMinutes(10));
    grants[grant.DeviceCode] = grant;
    return Results.Ok(new
    {
        device_code = grant.DeviceCode, user_code = grant.UserCode,
        verification_uri = $"{request.Scheme}://{request.Host}/control/approve", interval = 5, expires_in = 600
    });
});

app.MapPost("/device-activation/poll", (JsonElement body) =>
{
    if (Str(body, "device_code") is not { } deviceCode || !grants.TryGetValue(deviceCode, out var grant) || grant.ExpiresAt < DateTimeOffset.UtcNow)
    {
        return Results.Json(new { error = "expired_token" }, statusCode: 400);
    }

    if (!grant.Approved)
    {
        return Results.Json(new { error = "authorization_pending" }, statusCode: 400);
    }

    grants.TryRemove(deviceCode, out _);
    var device = Register(Str(body, "name"), Str(body, "mac_address"), Str(body, "broadcast_ip"));
    return Results.Ok(new { device_id = device.Id, device_token = device.Token, session_token = IssueSession() });
});

app.MapGet("/billing/status", (HttpRequest request) =>
    !Authed(request) ? Results.Unauthorized() : Results.Ok(new
    {
        subscription_status = paid ? "active" : "free", plan = paid ? "full" : "free",
        current_period_end = paid ? DateTimeOffset.UtcNow.AddDays(30) : (DateTimeOffset?)null,
        device = new { paused = false, reason = (string?)null }, can_use_relay = paid
    }));

app.MapPost("/device/{id}/relay-election", (HttpRequest request, string id, JsonElement body) => WithDevice(request, id, d =>
{
    if (!paid)
    {
        return Results.StatusCode(402);
    }

    lock (gate)
    {
        if (Str(body, "action") == "release")
        {
            relayClaims.Remove(d.Id);
            return Results.Ok(new { elected = false, used = relayClaims.Count, limit = RelayLimit });
        }

        if (!relayClaims.Contains(d.Id) && relayClaims.Count >= RelayLimit)
        {
            return Results.StatusCode(409);
        }

        relayClaims.Add(d.Id);
        return Results.Ok(new { elected = true, used = relayClaims.Count, limit = RelayLimit });
    }
}));

app.MapPost("/device/{id}/mac-confirm", (HttpRequest request, string id, JsonElement body) => WithDevice(request, id, d =>
{
    lock (gate)
    {
        d.Mac = Str(body, "mac_address") ?? d.Mac;
    }
    return Results.NoContent();
}));

app.MapPost("/device/{id}/wake-target", (HttpRequest request, string id, JsonElement body) => WithDevice(request, id, d =>
{
    lock (gate)
    {
        if (body.TryGetProperty("expected_state_version", out var expected) && expected.GetInt32() != d.StateVersion)
        {
            return Results.StatusCode(409);
        }

        (d.Mac, d.StateVersion, d.AdapterVersion, d.AdapterUpdatedAt) =
            (Str(body, "mac_address") ?? d.Mac, d.StateVersion + 1, d.AdapterVersion + 1, DateTimeOffset.UtcNow);
        return Results.Ok(new { device_id = d.Id, mac_address = d.Mac, state_version = d.StateVersion });
    }
}));

app.MapGet("/device/{id}/desired-state", (HttpRequest request, string id, int? known_desired_adapter_version) => WithDevice(request, id, d =>
    known_desired_adapter_version > d.AdapterVersion
        ? Results.StatusCode(409)
        : Results.Ok(new
        {
            device_id = d.Id, state_version = d.StateVersion, device_name = d.Name,
            desired_adapter = new { mac_address = d.Mac, version = d.AdapterVersion, updated_at = d.AdapterUpdatedAt }
        })));

app.MapPost("/diagnostics/bundle", async (HttpRequest request) =>
{
    if (!Authed(request))
    {
        return Results.Unauthorized();
    }

    long received = 0;
    var buffer = new byte[81920];
    for (int n; (n = await request.Body.ReadAsync(buffer)) > 0;)
    {
        received += n;
    }

    return Results.Ok(new { upload_id = "upload-" + NewToken()[..12], received_bytes = received });
});

app.Map("/agent/ws", async context =>
{
    var id = context.Request.Headers["X-Device-Id"].ToString();
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }

    if (!devices.TryGetValue(id, out var device) || context.Request.Headers["X-Device-Token"].ToString() != device.Token)
    {
        context.Response.StatusCode = 401;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var connection = new Connection(socket);
    sockets[id] = connection;
    var buffer = new byte[16384];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                break;
            }

            var node = JsonNode.Parse(message.ToArray());
            if ((string?)node?["type"] == "ack" && (string?)node["command_id"] is { } commandId)
            {
                acks.GetOrAdd(id, _ => new()).Enqueue(commandId);
            }
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException)
    {
    }
    finally
    {
        sockets.TryRemove(new KeyValuePair<string, Connection>(id, connection));
    }
});

app.MapPost("/control/approve", (string user_code) =>
{
    var grant = grants.Values.FirstOrDefault(g => g.UserCode == user_code);
    if (grant is null)
    {
        return Results.NotFound();
    }

    grant.Approved = true;
    return Results.NoContent();
});

app.MapPost("/control/billing-paid", () =>
{
    paid = true;
    return Results.NoContent();
});

// The body is one service -> agent message (control:wake, control:shutdown, billing, revoke); a command without a
// command_id gets one. Answers 404 when the device is not connected.
app.MapPost("/control/devices/{id}/push", async (string id, JsonObject message) =>
{
    if (!sockets.TryGetValue(id, out var connection))
    {
        return Results.NotFound();
    }

    if (((string?)message["type"])?.StartsWith("control:", StringComparison.Ordinal) == true && message["command_id"] is null)
    {
        message["command_id"] = "cmd-" + NewToken()[..8];
    }

    await connection.SendAsync(message.ToJsonString());
    return Results.Ok(message);
});

app.MapGet("/control/devices/{id}/acks", (string id) => Results.Ok(acks.TryGetValue(id, out var list) ? list.ToArray() : []));

app.Run();

sealed class Device(string id, string name, string mac, string broadcast, string token, DateTimeOffset createdAt)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Mac { get; set; } = mac;
    public string Broadcast { get; } = broadcast;
    public string Token { get; } = token;
    public DateTimeOffset CreatedAt { get; } = createdAt;
    public int StateVersion { get; set; } = 1;
    public int AdapterVersion { get; set; } = 1;
    public DateTimeOffset AdapterUpdatedAt { get; set; } = createdAt;
}

sealed class Grant(string deviceCode, string userCode, DateTimeOffset expiresAt)
{
    public string DeviceCode { get; } = deviceCode;
    public string UserCode { get; } = userCode;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public volatile bool Approved;
}

sealed class Connection(WebSocket socket)
{
    private readonly SemaphoreSlim _send = new(1, 1);

    public async Task SendAsync(string json)
    {
        await _send.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _send.Release();
        }
    }
}
