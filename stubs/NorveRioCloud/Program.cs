// Stand-in for the NorveRio cloud and its remote-access relay (shared/cloud-api.md), for running
// and testing the bridge on this machine. It keeps everything in memory and serves loopback only:
//   dotnet run --project stubs/NorveRioCloud --urls http://127.0.0.1:5080
// It is not the NorveRio service: it answers the routes the bridge calls and adds /stub routes
// with which a tester boards a device, sends jobs, checks and remote connections, and reads back
// what the bridge reported.
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.UseWebSockets();
var cloud = new Cloud(app.Configuration.GetValue("TokenLifetimeSeconds", 3600));
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);

string BaseUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";
static string JwkKey(JsonNode? jwk) => $"{jwk?["x"]}.{jwk?["y"]}";
async Task<JsonNode> Body(HttpContext context) =>
    await JsonNode.ParseAsync(context.Request.Body) ?? throw new BadHttpRequestException("A JSON body is required.");

// Device pairing and tokens.
app.MapPost("/public/device_registrations", async (HttpContext context) =>
{
    var body = await Body(context);
    var registration = new Registration(body["jwk"]!.DeepClone(), (string?)body["name"] ?? "", (string?)body["type"] ?? "",
        Convert.ToHexString(RandomNumberGenerator.GetBytes(4)));
    lock (cloud) cloud.Registrations[JwkKey(body["jwk"])] = registration;
    return Results.Ok(new { deviceBoardingPassphrase = registration.Passphrase });
});
app.MapPost("/public/device_registration_status", async (HttpContext context) =>
{
    var body = await Body(context);
    lock (cloud)
        return cloud.Registrations.TryGetValue(JwkKey(body["jwk"]), out var registration)
            ? Results.Ok(new { deviceRegistrationStatus = registration.AgentId is null ? "PENDING" : "BOARDED" })
            : Results.NotFound();
});
app.MapPost("/public/device_tokens", async (HttpContext context) =>
{
    var body = await Body(context);
    lock (cloud)
    {
        if (!cloud.Registrations.TryGetValue(JwkKey(body["jwk"]), out var registration) || registration.AgentId is null)
            return Results.NotFound();
        registration.Challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        return Results.Ok(new { challenge = registration.Challenge });
    }
});
app.MapPost("/public/device_token_verifications", async (HttpContext context) =>
{
    var body = await Body(context);
    Registration? registration;
    lock (cloud) cloud.Registrations.TryGetValue(JwkKey(body["jwk"]), out registration);
    var challenge = (string?)body["challenge"];
    if (registration?.AgentId is null || challenge is null || challenge != registration.Challenge) return Results.Unauthorized();
    registration.Challenge = null;
    using var key = ECDsa.Create(new ECParameters
    {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint { X = Base64Url.DecodeFromChars((string)registration.Jwk["x"]!), Y = Base64Url.DecodeFromChars((string)registration.Jwk["y"]!) }
    });
    byte[] signature;
    try { signature = Base64Url.DecodeFromChars((string?)body["signature"] ?? ""); }
    catch (FormatException) { return Results.Unauthorized(); }
    if (!key.VerifyData(Encoding.UTF8.GetBytes(challenge), signature, HashAlgorithmName.SHA256)) return Results.Unauthorized();
    return Results.Ok(new { accessToken = cloud.IssueToken(registration), expiresIn = cloud.TokenLifetimeSeconds });
});
app.MapPost("/device/print_agent/offboardings", (HttpContext context) =>
{
    if (cloud.Authenticate(context) is not { } agent) return Results.Unauthorized();
    lock (cloud)
        foreach (var entry in cloud.Registrations.Where(entry => entry.Value.AgentId == agent.AgentId).ToArray())
            cloud.Registrations.Remove(entry.Key);
    return Results.NoContent();
});

// Jobs and commands.
app.MapGet("/tenants/{tenant}/print_jobs/stream", async (string tenant, HttpContext context) =>
{
    if (cloud.Authenticate(context) is not { } agent || agent.TenantId != tenant)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    var stream = Channel.CreateUnbounded<(string Event, string Data)>();
    lock (cloud) cloud.Streams.Add((agent.AgentId!, stream));
    try
    {
        context.Response.ContentType = "text/event-stream";
        await context.Response.WriteAsync(": connected\n\n", context.RequestAborted);
        await context.Response.Body.FlushAsync(context.RequestAborted);
        await foreach (var (name, data) in stream.Reader.ReadAllAsync(context.RequestAborted))
        {
            await context.Response.WriteAsync($"event: {name}\ndata: {data}\n\n", context.RequestAborted);
            await context.Response.Body.FlushAsync(context.RequestAborted);
        }
    }
    catch (OperationCanceledException) { }
    finally
    {
        lock (cloud) cloud.Streams.RemoveAll(entry => entry.Stream == stream);
    }
});
app.MapGet("/tenants/{tenant}/print_agents/{agentId}/print_jobs/ready", (string tenant, string agentId, HttpContext context) =>
{
    if (cloud.Authenticate(context) is not { } agent || agent.TenantId != tenant || agent.AgentId != agentId) return Results.Unauthorized();
    lock (cloud)
        return Results.Json(cloud.Jobs.Values
            .Where(job => job.AgentId == agentId && job.Kind != "embedded" && job.ClaimedBy is null && job.ExpiresAt > DateTimeOffset.UtcNow)
            .Select(job => job.Notice(BaseUrl(context))).ToArray());
});
app.MapPost("/tenants/{tenant}/print_jobs/{jobId}/claim", (string tenant, string jobId, HttpContext context) =>
{
    if (cloud.Authenticate(context) is not { } agent || agent.TenantId != tenant) return Results.Unauthorized();
    lock (cloud)
    {
        if (!cloud.Jobs.TryGetValue(jobId, out var job) || job.TenantId != tenant) return Results.NotFound();
        if (job.ClaimedBy is not null) return Results.Conflict();
        if (job.ExpiresAt <= DateTimeOffset.UtcNow) return Results.StatusCode(StatusCodes.Status410Gone);
        job.ClaimedBy = agent.AgentId;
        return job.Kind == "zpl"
            ? Results.Ok(new { zpl = job.Zpl, targetHost = job.TargetHost, targetPort = job.TargetPort })
            : Results.Ok();
    }
});
app.MapGet("/files/{token}", (string token) =>
{
    lock (cloud)
    {
        var job = cloud.Jobs.Values.FirstOrDefault(job => job.FileToken == token);
        if (job is null) return Results.NotFound();
        return (job.UrlExpiresAt ?? job.ExpiresAt) <= DateTimeOffset.UtcNow
            ? Results.StatusCode(StatusCodes.Status410Gone)
            : Results.File(job.Pdf ?? [], "application/pdf");
    }
});
app.MapMethods("/tenants/{tenant}/print_jobs/{jobId}/status", ["PATCH"], async (string tenant, string jobId, HttpContext context) =>
{
    if (cloud.Authenticate(context) is not { } agent || agent.TenantId != tenant) return Results.Unauthorized();
    var body = await Body(context);
    lock (cloud)
    {
        if (!cloud.Jobs.TryGetValue(jobId, out var job) || job.TenantId != tenant) return Results.NotFound();
        job.Status = (string?)body["status"];
        job.Error = (string?)body["error_message"];
        return Results.NoContent();
    }
});
app.MapPost("/tenants/{tenant}/print_agents/{agentId}/network_printer_checks/{requestId}",
    async (string tenant, string agentId, string requestId, HttpContext context) =>
{
    if (cloud.Authenticate(context) is not { } agent || agent.TenantId != tenant || agent.AgentId != agentId) return Results.Unauthorized();
    var body = await Body(context);
    lock (cloud) cloud.Checks[requestId] = body;
    return Results.NoContent();
});
app.MapPut("/tenants/{tenant}/print_agents/{agentId}/printers", async (string tenant, string agentId, HttpContext context) =>
{
    if (cloud.Authenticate(context) is not { } agent || agent.TenantId != tenant || agent.AgentId != agentId) return Results.Unauthorized();
    var body = await Body(context);
    lock (cloud) cloud.Printers[agentId] = body;
    return Results.NoContent();
});

// Remote access and its relay.
app.MapGet("/tenants/{tenant}/print_agents/{agentId}/remote_connections", (string tenant, string agentId, HttpContext context) =>
{
    if (cloud.Authenticate(context) is not { } agent || agent.TenantId != tenant || agent.AgentId != agentId) return Results.Unauthorized();
    lock (cloud)
        return Results.Json(cloud.Connections.Values
            .Where(connection => connection.AgentId == agentId && connection.ExpiresAt > DateTimeOffset.UtcNow)
            .Select(connection => new
            {
                id = connection.Id,
                target_url = connection.TargetUrl,
                relay_url = BaseUrl(context) + "/relay/",
                bridge_token = connection.BridgeToken,
                expires_at = connection.ExpiresAt
            }).ToArray());
});
app.MapPost("/tenants/{tenant}/print_agents/{agentId}/remote_connections/{id}/close",
    async (string tenant, string agentId, string id, HttpContext context) =>
{
    if (cloud.Authenticate(context) is not { } agent || agent.TenantId != tenant || agent.AgentId != agentId) return Results.Unauthorized();
    var body = await Body(context);
    RemoteConnection? connection;
    lock (cloud) cloud.Connections.Remove(id, out connection);
    if (connection is null) return Results.NotFound();
    connection.ClosedReason = (string?)body["reason"];
    lock (cloud) cloud.ClosedConnections[id] = connection;
    await connection.CloseAsync("closed");
    return Results.NoContent();
});
app.Map("/relay/bridge/{id}", async (string id, HttpContext context) =>
{
    RemoteConnection? connection;
    lock (cloud) cloud.Connections.TryGetValue(id, out connection);
    if (connection is null || context.Request.Headers.Authorization != "Bearer " + connection.BridgeToken)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await connection.RunRelayAsync(socket, BaseUrl(context) + "/remote/" + id);
});
app.Map("/remote/{id}/{**path}", async (string id, string? path, HttpContext context) =>
{
    RemoteConnection? connection;
    lock (cloud) cloud.Connections.TryGetValue(id, out connection);
    if (connection is null) context.Response.StatusCode = StatusCodes.Status404NotFound;
    else await connection.ForwardAsync(context, "/" + path + context.Request.QueryString);
});

// Telemetry and updates.
app.MapPost("/device/telemetry", async (HttpContext context) =>
{
    if (cloud.Authenticate(context) is null) return Results.Unauthorized();
    var body = await Body(context);
    lock (cloud)
    {
        foreach (var kind in new[] { "traces", "events" })
            foreach (var item in body[kind]!.AsArray())
                cloud.Telemetry[kind]!.AsArray().Add(item?.DeepClone());
    }
    return Results.Accepted();
});
app.MapPost("/device/telemetry/logs", async (HttpContext context) =>
{
    if (cloud.Authenticate(context) is null) return Results.Unauthorized();
    var body = await Body(context);
    lock (cloud) cloud.Telemetry["logs"]!.AsArray().Add(body);
    return Results.Accepted();
});
app.MapGet("/public/bridge_releases/latest", (HttpContext context) =>
{
    var release = cloud.Release;
    return release is null
        ? Results.NotFound()
        : Results.Ok(new
        {
            version = release.Version,
            minimumSupportedVersion = release.MinimumSupportedVersion,
            msiUrl = $"{BaseUrl(context)}/public/bridge_releases/{release.Version}/msi",
            sha256 = release.Sha256 ?? Convert.ToHexString(SHA256.HashData(release.Msi)).ToLowerInvariant(),
            msiVersion = release.MsiVersion
        });
});
app.MapGet("/public/bridge_releases/{version}/msi", (string version) =>
    cloud.Release is { } release && release.Version == version
        ? Results.File(release.Msi, "application/x-msi")
        : Results.NotFound());

// What the tester uses.
app.MapPost("/stub/boardings", async (HttpContext context) =>
{
    var passphrase = (string?)(await Body(context))["passphrase"];
    lock (cloud)
    {
        var registration = cloud.Registrations.Values.FirstOrDefault(registration => registration.Passphrase == passphrase);
        if (registration is null) return Results.NotFound(new { error = "No registration holds that passphrase." });
        registration.TenantId ??= "tenant-" + Guid.NewGuid().ToString("N")[..8];
        registration.AgentId ??= "agent-" + Guid.NewGuid().ToString("N")[..8];
        cloud.LastAgent = registration;
        return Results.Ok(new { tenantId = registration.TenantId, printAgentId = registration.AgentId });
    }
});
app.MapPost("/stub/print_jobs", async (HttpContext context) =>
{
    var body = await Body(context);
    var agent = cloud.FindAgent((string?)body["printAgentId"]);
    if (agent is null) return Results.BadRequest(new { error = "No print agent is boarded." });
    var job = new Job(Guid.NewGuid().ToString("N"), (string?)body["kind"] ?? "embedded", agent.TenantId!, agent.AgentId!,
        (string?)body["printer"] ?? "", DateTimeOffset.UtcNow.AddSeconds((double?)body["expiresInSeconds"] ?? 600))
    {
        Pdf = body["pdfBase64"] is { } pdf ? Convert.FromBase64String((string)pdf!) : null,
        Zpl = (string?)body["zpl"],
        TargetHost = (string?)body["targetHost"],
        TargetPort = (int?)body["targetPort"],
        UrlExpiresAt = body["pdfUrlExpiresInSeconds"] is { } urlLifetime ? DateTimeOffset.UtcNow.AddSeconds((double)urlLifetime) : null,
        Settings = new JsonObject(new[] { "copies", "colorMode", "duplex", "orientation", "paperSize" }
            .Where(name => body[name] is not null)
            .Select(name => KeyValuePair.Create(name, (JsonNode?)body[name]!.DeepClone())))
    };
    lock (cloud) cloud.Jobs[job.JobId] = job;
    cloud.Send(agent.AgentId!, "print_jobs", job.Event(BaseUrl(context)).ToJsonString());
    return Results.Ok(new { jobId = job.JobId });
});
app.MapGet("/stub/print_jobs", () =>
{
    lock (cloud)
        return Results.Ok(cloud.Jobs.Values.Select(job => new
        {
            job.JobId, job.Kind, job.Printer, job.PrintAgentId, job.ExpiresAt, claimedBy = job.ClaimedBy, status = job.Status, error = job.Error
        }).ToArray());
});
app.MapPost("/stub/network_printer_checks", async (HttpContext context) =>
{
    var body = await Body(context);
    var agent = cloud.FindAgent((string?)body["printAgentId"]);
    if (agent is null) return Results.BadRequest(new { error = "No print agent is boarded." });
    var requestId = Guid.NewGuid().ToString("N");
    cloud.Send(agent.AgentId!, "print_jobs", new JsonObject
    {
        ["type"] = "NETWORK_PRINTER_CHECK", ["requestId"] = requestId, ["host"] = (string?)body["host"],
        ["port"] = (int?)body["port"] ?? 9100, ["printerName"] = (string?)body["printerName"] ?? "",
        ["identify"] = (bool?)body["identify"] ?? false, ["targetPrintAgentId"] = agent.AgentId
    }.ToJsonString());
    return Results.Ok(new { requestId });
});
app.MapGet("/stub/network_printer_checks/{requestId}", (string requestId) =>
{
    lock (cloud) return cloud.Checks.TryGetValue(requestId, out var result) ? Results.Ok(result) : Results.NotFound();
});
app.MapPost("/stub/remote_connections", async (HttpContext context) =>
{
    var body = await Body(context);
    var agent = cloud.FindAgent((string?)body["printAgentId"]);
    if (agent is null) return Results.BadRequest(new { error = "No print agent is boarded." });
    var connection = new RemoteConnection(Guid.NewGuid().ToString("N")[..12], agent.AgentId!, (string?)body["targetUrl"] ?? "",
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)), DateTimeOffset.UtcNow.AddMinutes((double?)body["minutes"] ?? 30));
    lock (cloud) cloud.Connections[connection.Id] = connection;
    cloud.Send(agent.AgentId!, "remote_connections", new JsonObject { ["targetPrintAgentId"] = agent.AgentId }.ToJsonString());
    return Results.Ok(new { id = connection.Id, publicUrl = $"{BaseUrl(context)}/remote/{connection.Id}/" });
});
app.MapGet("/stub/remote_connections", () =>
{
    lock (cloud)
        return Results.Ok(cloud.Connections.Values.Concat(cloud.ClosedConnections.Values).Select(connection => new
        {
            connection.Id, connection.TargetUrl, connection.ExpiresAt, connected = connection.Connected, closedReason = connection.ClosedReason
        }).ToArray());
});
app.MapDelete("/stub/remote_connections/{id}", async (string id) =>
{
    RemoteConnection? connection;
    lock (cloud) cloud.Connections.Remove(id, out connection);
    if (connection is null) return Results.NotFound();
    await connection.CloseAsync("closed");
    cloud.Send(connection.AgentId, "remote_connections", new JsonObject { ["targetPrintAgentId"] = connection.AgentId }.ToJsonString());
    return Results.NoContent();
});
app.MapGet("/stub/print_agents", () =>
{
    lock (cloud)
        return Results.Ok(cloud.Registrations.Values.Where(registration => registration.AgentId is not null).Select(registration => new
        {
            registration.TenantId, printAgentId = registration.AgentId, registration.Name,
            printers = cloud.Printers.GetValueOrDefault(registration.AgentId!)?["printers"],
            webPages = cloud.Printers.GetValueOrDefault(registration.AgentId!)?["webPages"],
            port = cloud.Printers.GetValueOrDefault(registration.AgentId!)?["port"]
        }).ToArray());
});
app.MapGet("/stub/telemetry", () =>
{
    lock (cloud) return Results.Content(cloud.Telemetry.ToJsonString(), "application/json");
});
app.MapPut("/stub/bridge_release", async (HttpContext context) =>
{
    var body = await Body(context);
    cloud.Release = new Release((string)body["version"]!, (string?)body["minimumSupportedVersion"] ?? (string)body["version"]!,
        Convert.FromBase64String((string?)body["msiBase64"] ?? ""), (string?)body["msiVersion"] ?? (string)body["version"]!,
        (string?)body["sha256"]);
    return Results.NoContent();
});

app.Run();

sealed class Cloud(int tokenLifetimeSeconds)
{
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    public int TokenLifetimeSeconds { get; } = tokenLifetimeSeconds;
    public Dictionary<string, Registration> Registrations { get; } = [];
    public Registration? LastAgent { get; set; }
    public List<(string AgentId, Channel<(string Event, string Data)> Stream)> Streams { get; } = [];
    public Dictionary<string, Job> Jobs { get; } = [];
    public Dictionary<string, JsonNode> Checks { get; } = [];
    public Dictionary<string, JsonNode> Printers { get; } = [];
    public Dictionary<string, RemoteConnection> Connections { get; } = [];
    public Dictionary<string, RemoteConnection> ClosedConnections { get; } = [];
    public JsonObject Telemetry { get; } = new() { ["traces"] = new JsonArray(), ["events"] = new JsonArray(), ["logs"] = new JsonArray() };
    public volatile Release? Release;

    public string IssueToken(Registration registration)
    {
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            jti = Guid.NewGuid().ToString("N"),
            sub = registration.AgentId,
            sb_tenant = registration.TenantId,
            exp = DateTimeOffset.UtcNow.AddSeconds(TokenLifetimeSeconds).ToUnixTimeSeconds()
        }));
        return header + "." + payload + "." + Base64Url.EncodeToString(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(header + "." + payload)));
    }

    /// <summary>The boarded registration whose valid token the request carries; null when absent, expired or forged.</summary>
    public Registration? Authenticate(HttpContext context)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        var parts = authorization["Bearer ".Length..].Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var expected = HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(expected, Base64Url.DecodeFromChars(parts[2]))) return null;
            var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!;
            if ((long)claims["exp"]! <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            lock (this) return Registrations.Values.FirstOrDefault(registration => registration.AgentId == (string?)claims["sub"]);
        }
        catch (FormatException) { return null; }
    }

    public Registration? FindAgent(string? agentId)
    {
        lock (this)
            return agentId is null ? LastAgent : Registrations.Values.FirstOrDefault(registration => registration.AgentId == agentId);
    }

    public void Send(string agentId, string name, string data)
    {
        lock (this)
            foreach (var (target, stream) in Streams.Where(entry => entry.AgentId == agentId))
                stream.Writer.TryWrite((name, data));
    }
}

sealed record Registration(JsonNode Jwk, string Name, string Type, string Passphrase)
{
    public string? TenantId { get; set; }
    public string? AgentId { get; set; }
    public string? Challenge { get; set; }
}

/// <summary>A published release; Sha256, when the tester sets it, is announced instead of the package's own digest.</summary>
sealed record Release(string Version, string MinimumSupportedVersion, byte[] Msi, string MsiVersion, string? Sha256);

sealed record Job(string JobId, string Kind, string TenantId, string AgentId, string Printer, DateTimeOffset ExpiresAt)
{
    public string PrintAgentId => AgentId;
    public string FileToken { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    public byte[]? Pdf { get; init; }
    public string? Zpl { get; init; }
    public string? TargetHost { get; init; }
    public int? TargetPort { get; init; }
    /// <summary>When the tester sets it, the PDF link expires then, before the job does.</summary>
    public DateTimeOffset? UrlExpiresAt { get; init; }
    public JsonObject Settings { get; init; } = [];
    public string? ClaimedBy { get; set; }
    public string? Status { get; set; }
    public string? Error { get; set; }

    /// <summary>The job as the ready list carries it.</summary>
    public JsonObject Notice(string baseUrl)
    {
        var notice = new JsonObject { ["jobId"] = JobId, ["printer"] = Printer, ["expiresAt"] = ExpiresAt };
        if (Kind == "zpl") notice["payloadType"] = "ZPL";
        else notice["pdfUrl"] = $"{baseUrl}/files/{FileToken}";
        foreach (var (name, value) in Settings) notice[name] = value?.DeepClone();
        return notice;
    }

    /// <summary>The print_jobs event that announces the job.</summary>
    public JsonObject Event(string baseUrl)
    {
        var message = Kind == "embedded"
            ? new JsonObject
            {
                ["jobId"] = JobId, ["printer"] = Printer, ["expiresAt"] = ExpiresAt,
                ["file"] = new JsonObject { ["mime"] = "application/pdf", ["data"] = Convert.ToBase64String(Pdf ?? []) }
            }
            : Notice(baseUrl);
        if (Kind == "embedded")
            foreach (var (name, value) in Settings) message[name] = value?.DeepClone();
        message["targetPrintAgentId"] = AgentId;
        return message;
    }
}

/// <summary>One remote connection: the bridge's relay socket, and the public requests it carries.</summary>
sealed class RemoteConnection(string id, string agentId, string targetUrl, string bridgeToken, DateTimeOffset expiresAt)
{
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly ConcurrentDictionary<uint, PendingResponse> _pending = new();
    private WebSocket? _socket;
    private int _nextRequestId;

    public string Id { get; } = id;
    public string AgentId { get; } = agentId;
    public string TargetUrl { get; } = targetUrl;
    public string BridgeToken { get; } = bridgeToken;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public string? ClosedReason { get; set; }
    public bool Connected => _socket?.State == WebSocketState.Open;

    public async Task RunRelayAsync(WebSocket socket, string publicOrigin)
    {
        var previous = Interlocked.Exchange(ref _socket, socket);
        if (previous is { State: WebSocketState.Open })
            await previous.CloseOutputAsync((WebSocketCloseStatus)4000, "replaced", CancellationToken.None);
        await SendJsonAsync(new { t = "hello", publicOrigin, v = 1 });
        var buffer = new byte[128 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var data = message.ToArray();
                message.SetLength(0);
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    if (data.Length < 5 || data[0] != 2) continue;
                    var requestId = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(1));
                    if (_pending.TryGetValue(requestId, out var body)) await body.Body.Writer.WriteAsync(data[5..]);
                    continue;
                }
                var json = JsonNode.Parse(data)!;
                var type = (string?)json["t"];
                if (type == "ping")
                {
                    await SendJsonAsync(new { t = "pong" });
                    continue;
                }
                if (json["id"] is null || !_pending.TryGetValue((uint)json["id"]!, out var pending)) continue;
                switch (type)
                {
                    case "res":
                        pending.Head.TrySetResult(json);
                        break;
                    case "res_end":
                        pending.Body.Writer.TryComplete();
                        break;
                    case "res_error":
                        pending.Head.TrySetException(new IOException((string?)json["message"] ?? "The device did not answer."));
                        pending.Body.Writer.TryComplete(new IOException((string?)json["message"]));
                        break;
                }
            }
        }
        catch (WebSocketException) { }
        finally
        {
            foreach (var pending in _pending.Values)
            {
                pending.Head.TrySetException(new IOException("The bridge's relay connection ended."));
                pending.Body.Writer.TryComplete(new IOException("The bridge's relay connection ended."));
            }
        }
    }

    public async Task ForwardAsync(HttpContext context, string path)
    {
        if (_socket is not { State: WebSocketState.Open })
        {
            context.Response.StatusCode = StatusCodes.Status502BadGateway;
            await context.Response.WriteAsync("The bridge is not connected to this remote connection.");
            return;
        }
        var requestId = (uint)Interlocked.Increment(ref _nextRequestId);
        var pending = new PendingResponse();
        _pending[requestId] = pending;
        try
        {
            var headers = context.Request.Headers.SelectMany(header => header.Value.Select(value => new[] { header.Key, value ?? "" })).ToArray();
            var hasBody = context.Request.ContentLength > 0 || context.Request.Headers.TransferEncoding.Count > 0;
            await SendJsonAsync(new { t = "req", id = requestId, method = context.Request.Method, path, headers, body = hasBody });
            if (hasBody)
            {
                var chunk = new byte[64 * 1024];
                int read;
                while ((read = await context.Request.Body.ReadAsync(chunk)) > 0)
                    await SendAsync(Frame(1, requestId, chunk.AsSpan(0, read)), WebSocketMessageType.Binary);
                await SendJsonAsync(new { t = "req_end", id = requestId });
            }
            JsonNode head;
            try { head = await pending.Head.Task.WaitAsync(TimeSpan.FromSeconds(60)); }
            catch (Exception exception) when (exception is IOException or TimeoutException)
            {
                context.Response.StatusCode = StatusCodes.Status502BadGateway;
                await context.Response.WriteAsync(exception.Message);
                return;
            }
            context.Response.StatusCode = (int)head["status"]!;
            foreach (var pair in head["headers"]!.AsArray())
            {
                var name = (string)pair![0]!;
                if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                context.Response.Headers.Append(name, (string?)pair[1]);
            }
            try
            {
                await foreach (var data in pending.Body.Reader.ReadAllAsync(context.RequestAborted))
                {
                    await context.Response.Body.WriteAsync(data, context.RequestAborted);
                    await SendJsonAsync(new { t = "ack", id = requestId, n = data.Length });
                }
            }
            catch (IOException) { context.Abort(); }
        }
        finally
        {
            _pending.TryRemove(requestId, out _);
        }
    }

    public async Task CloseAsync(string reason)
    {
        if (_socket is not { State: WebSocketState.Open } socket) return;
        try
        {
            await SendJsonAsync(new { t = "closed", reason });
            await socket.CloseOutputAsync((WebSocketCloseStatus)4001, reason, CancellationToken.None);
        }
        catch (WebSocketException) { }
    }

    private Task SendJsonAsync(object message) => SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text);

    private async Task SendAsync(byte[] data, WebSocketMessageType type)
    {
        await _sendGate.WaitAsync();
        try { await _socket!.SendAsync(data, type, true, CancellationToken.None); }
        finally { _sendGate.Release(); }
    }

    private static byte[] Frame(byte kind, uint requestId, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[5 + payload.Length];
        frame[0] = kind;
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), requestId);
        payload.CopyTo(frame.AsSpan(5));
        return frame;
    }

    private sealed class PendingResponse
    {
        public TaskCompletionSource<JsonNode> Head { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Channel<byte[]> Body { get; } = Channel.CreateUnbounded<byte[]>();
    }
}
