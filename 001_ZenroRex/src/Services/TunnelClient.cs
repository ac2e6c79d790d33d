/*
 * Bridges a device to a remote relay: RunAsync keeps reconnecting a control WebSocket to the
 * relay, with exponential backoff, until the assignment expires, the relay rejects, replaces or
 * closes it, or the app stops. Each live link is a Connection whose receive loop parses JSON
 * control messages and binary frames, then starts HTTP requests (TargetRequest) and WebSockets
 * (TargetSocket) against the device's own origin. All writes to the relay pass through one channel
 * drained by a single send loop, so request and socket tasks never write the relay socket
 * themselves. Response bodies are paced by relay acknowledgements, uploads by pipe back-pressure,
 * and socket traffic by byte budgets in each direction.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.IO.Pipelines;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace ZenroRex.Services;

/// <summary>
/// Carries one remote connection: keeps a control connection to the relay open, and
/// answers the requests and websockets the relay forwards, against the device itself.
/// </summary>
public sealed class TunnelClient
{
    /// <summary>
    /// Sent to the relay in the X-SB-Bridge-Protocol header on every connect attempt.
    /// </summary>
    const int ProtocolVersion = 1;
    /// <summary>
    /// Binary frame kinds, carried in the first byte of each frame: relay-to-agent request bodies
    /// (1), agent-to-relay response bodies (2), and socket messages in either direction (3 binary,
    /// 4 text).
    /// </summary>
    const byte RequestBodyFrame = 1, ResponseBodyFrame = 2, SocketBinaryFrame = 3, SocketTextFrame = 4;
    /// <summary>
    /// Read size for device response bodies and target WebSocket receives; the relay receive buffer
    /// is this plus 1024 bytes.
    /// </summary>
    const int ChunkSize = 64 * 1024;
    /// <summary>
    /// Per-request limit on unacknowledged response bytes, and the resume threshold of the upload
    /// pipe, which pauses at twice this.
    /// </summary>
    const int FlowWindow = 512 * 1024;
    /// <summary>
    /// A relay message that grows past this while its fragments are collected ends the whole
    /// connection, which then reconnects.
    /// </summary>
    const int MaxRelayMessageBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Cap on one reassembled message from a target WebSocket; exceeding it ends that socket only.
    /// </summary>
    const int MaxSocketMessageBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Shared by all target sockets on one connection: new socket frames wait once this many bytes
    /// are queued toward the relay and not yet sent.
    /// </summary>
    const int MaxQueuedSocketBytes = 1024 * 1024;
    // Bounds the bytes queued toward one target WebSocket.
    const int MaxPendingToTargetBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Passed to the device HttpClient as its per-server connection limit, so at most 8 device
    /// connections run at once and further requests queue inside HttpClient.
    /// </summary>
    const int MaxConnectionsPerTarget = 8;

    // Optional socket protocols this agent implements — currently none.
    static readonly string[] Capabilities = [];
    /// <summary>
    /// Ping period, and also how often the silence check runs.
    /// </summary>
    static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(20);
    /// <summary>
    /// A relay that sends nothing for longer than this is aborted; with 20-second checks, a dead
    /// link is noticed between 45 and about 65 seconds after its last message.
    /// </summary>
    static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(45);
    static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    static readonly TimeSpan SocketOpenTimeout = TimeSpan.FromSeconds(10);
    // Headers that describe the device's own connection and must not be forwarded to it.
    static readonly HashSet<string> DroppedRequestHeaders = new(StringComparer.OrdinalIgnoreCase)
    { "host", "connection", "keep-alive", "te", "trailer", "transfer-encoding", "upgrade" };

    /// <summary>
    /// Supplies the relay URL, bridge token, tunnel id, device URL and expiry; it is read, never
    /// changed.
    /// </summary>
    readonly TunnelAssignment assignment;
    readonly ILogger logger;
    /// <summary>
    /// Scheme, host and port of the device URL with no path, e.g. a target URL with a path reduces
    /// to just its origin; request paths from the relay are appended to it.
    /// </summary>
    readonly string targetOrigin;
    /// <summary>
    /// Volatile because the receive loop sets it while other threads read it through Connected.
    /// </summary>
    volatile bool connected;

    public TunnelClient(TunnelAssignment assignment, ILogger logger)
    {
        this.assignment = assignment;
        this.logger = logger;
        // GetLeftPart(Authority) drops path, query and fragment, leaving no trailing slash, which
        // SwapOrigin relies on when it matches origin prefixes.
        targetOrigin = assignment.TargetUrl.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// True from the relay's hello until that control connection ends; false while reconnecting.
    /// </summary>
    public bool Connected => connected;

    /// <summary>
    /// Raised with the public origin on every hello, so it fires again after each successful
    /// reconnect.
    /// </summary>
    public event Action<string>? Opened;

    /// <summary>
    /// Runs until the tunnel is closed, the session expires, or the app stops. Dropped
    /// relay connections are re-established with backoff until the session deadline.
    /// </summary>
    public async Task<TunnelEndReason> RunAsync(CancellationToken stoppingToken)
    {
        // Linked to the app's token so either the app stopping or the session deadline cancels
        // every connection and delay below.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // A session already past its deadline ends before any connection is tried.
        var remaining = assignment.ExpiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) return TunnelEndReason.Expired;
        // The extra 30 seconds of grace means the hard cancel lands after ExpiresAt, giving the
        // relay a chance to send its own "closed" message first.
        lifetime.CancelAfter(remaining + TimeSpan.FromSeconds(30));

        // One device HttpClient serves every reconnection of this tunnel, so its connection pool
        // survives relay drops.
        using var http = CreateDeviceHttpClient();
        var attempt = 0;

        while (true)
        {
            // Checked before the expiry test so an app shutdown reports Stopped even when the
            // lifetime token was cancelled by it.
            if (stoppingToken.IsCancellationRequested) return TunnelEndReason.Stopped;
            if (lifetime.IsCancellationRequested || DateTimeOffset.UtcNow >= assignment.ExpiresAt)
                return TunnelEndReason.Expired;

            // A non-null ended (rejected, replaced, closed or expired by the relay) stops the
            // tunnel; null means the link dropped and is retried.
            var (ended, established) = await RunConnectionAsync(http, lifetime.Token);
            if (ended != null) return ended.Value;
            // Only a connection that reached hello resets the backoff, so a relay that accepts and
            // then drops at once keeps growing the delay.
            if (established) attempt = 0;

            // Doubles per failed attempt, capped at 30 s, then scaled by a random factor in [0.5,
            // 1): attempt 0 waits 0.5–1 s, attempt 3 waits 4–8 s, attempt 5 and later wait 15–30
            // s.
            var delay = TimeSpan.FromMilliseconds(
                Math.Min(30_000, 1000 * Math.Pow(2, attempt++)) * (0.5 + Random.Shared.NextDouble() / 2));
            logger.LogInformation("Remote connection {TunnelId} lost; reconnecting in {Delay}s", assignment.Id, (int)delay.TotalSeconds);
            // A cancelled delay is swallowed; the checks at the top of the loop then turn it into
            // Stopped or Expired.
            try { await Task.Delay(delay, lifetime.Token); } catch (OperationCanceledException) { }
        }
    }

    /// <summary>One control connection. Non-null <c>ended</c> means the tunnel is over.</summary>
    async Task<(TunnelEndReason? ended, bool established)> RunConnectionAsync(
        HttpClient http, CancellationToken cancellationToken)
    {
        using var relay = new ClientWebSocket();
        // The bridge token authenticates this agent to the relay for this one assignment.
        relay.Options.SetRequestHeader("Authorization", "Bearer " + assignment.BridgeToken);
        relay.Options.SetRequestHeader("X-SB-Bridge-Protocol", ProtocolVersion.ToString());
        if (Capabilities.Length > 0)
            relay.Options.SetRequestHeader("X-SB-Bridge-Caps", string.Join(',', Capabilities));
        // A refused connection's status says whether retrying could ever succeed.
        relay.Options.CollectHttpResponseDetails = true;

        // The relay URL is the base, so "bridge/{id}" resolves against it according to its
        // trailing slash.
        var builder = new UriBuilder(new Uri(assignment.RelayUrl, "bridge/" + assignment.Id));
        // Any scheme other than http becomes wss, so an https relay URL gets an encrypted socket.
        builder.Scheme = builder.Scheme == Uri.UriSchemeHttp ? "ws" : "wss";

        try
        {
            // Bounded: a relay that accepts the connection but never completes the
            // handshake would otherwise hold this connection — and the tunnel visibly
            // open while not serving — until the whole assignment expires.
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout source is linked, so the outer token still cancels the connect early.
            connectTimeout.CancelAfter(ConnectTimeout);
            await relay.ConnectAsync(builder.Uri, connectTimeout.Token);
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by the app or the deadline is not a failure; the caller's loop reports
            // Stopped or Expired.
            return (null, false);
        }
        catch (Exception exception)
        {
            // A connect timeout or network error usually leaves no HTTP status, so it falls
            // through to the retry branch.
            var status = relay.HttpStatusCode;
            // 400, 401, 410 and 426 mean the relay refuses this token, session or protocol, so
            // retrying cannot help and the tunnel ends as Rejected.
            if (status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                or HttpStatusCode.Gone or HttpStatusCode.UpgradeRequired)
            {
                logger.LogWarning("Relay refused remote connection {TunnelId}: HTTP {Status}", assignment.Id, (int)relay.HttpStatusCode);
                return (TunnelEndReason.Rejected, false);
            }
            logger.LogWarning("Could not reach the relay for remote connection {TunnelId}: {Message}", assignment.Id, exception.Message);
            // Any other failure is treated as transient and retried with backoff.
            return (null, false);
        }

        // Connection is created only after the handshake, and owns the relay socket from here
        // until RunAsync returns.
        var connection = new Connection(this, relay, http, cancellationToken);
        // Connected is reset even when the connection ends by exception, so it never stays true
        // across a reconnect.
        try { return await connection.RunAsync(); } finally { connected = false; }
    }

    static HttpClient CreateDeviceHttpClient()
    {
        // Redirects, decompression and cookies are all off so status, Location, encoded bodies and
        // Set-Cookie pass to the relay exactly as the device sent them.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            MaxConnectionsPerServer = MaxConnectionsPerTarget,
            // The device has no certificate for a LAN IP, so it serves HTTPS with a
            // self-signed certificate. Verifying it would fail for every user, and we
            // only ever connect to the device's own address.
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = static (_, _, _, _) => true,
            },
        };
        // No overall timeout: long streamed responses are bounded only by each request's token,
        // which the relay or the connection cancels.
        return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Rewrites an Origin/Referer header between the public origin and the device's own
    /// origin, so the device content sees requests as self-originated.
    /// </summary>
    static string SwapOrigin(string value, string from, string to)
    {
        // Before hello the public origin is empty; the value is then passed through untouched.
        if (from.Length == 0) return value;
        // An exact match is case-sensitive, while the path form below ignores case.
        if (value == from) return to;
        // Only a full-origin prefix followed by "/" is swapped, keeping the path: with from "A"
        // and to "B", "A/x?y" becomes "B/x?y", but "A:81/x" or "Ab/x" are left unchanged.
        return value.StartsWith(from + "/", StringComparison.OrdinalIgnoreCase) ? to + value[from.Length..] : value;
    }

    /// <summary>
    /// Only 1000 and the application range 3000-4999 are passed through; any other code
    /// collapses to a normal close, so an invalid code cannot take a live socket down with it.
    /// </summary>
    static int NormalizeCloseCode(int? code) => code is 1000 or >= 3000 and <= 4999 ? code.Value : 1000;

    /// <summary>
    /// One control connection: the single owner of the relay socket — the
    /// only place that writes it, so sends are serialized through a channel.
    /// </summary>
    sealed class Connection
    {
        /// <summary>
        /// Every outgoing relay message; the flag marks socket frames counted against the shared
        /// socket budget, which the send loop releases after sending.
        /// </summary>
        readonly Channel<(byte[] Data, WebSocketMessageType Type, bool SocketData)> outgoing =
            Channel.CreateUnbounded<(byte[], WebSocketMessageType, bool)>(new UnboundedChannelOptions { SingleReader = true });
        readonly TunnelClient owner;
        readonly ClientWebSocket relay;
        readonly HttpClient http;
        /// <summary>
        /// Active device requests and target sockets, keyed by the relay's id; removing an entry
        /// first is how two code paths decide which one sends the closing message.
        /// </summary>
        readonly ConcurrentDictionary<uint, TargetRequest> requests = new();
        readonly ConcurrentDictionary<uint, TargetSocket> sockets = new();
        readonly CancellationTokenSource cts;
        readonly object socketBudgetGate = new();
        /// <summary>
        /// Bytes of socket frames written to the channel and not yet sent to the relay, guarded by
        /// socketBudgetGate.
        /// </summary>
        long queuedSocketBytes;
        TaskCompletionSource? socketBudgetFreed;
        /// <summary>
        /// Empty until hello; origin rewriting is a no-op until then.
        /// </summary>
        string publicOrigin = "";
        /// <summary>
        /// Ticks of the last relay data, shared with the heartbeat loop through Interlocked.
        /// </summary>
        long lastReceivedTicks = DateTimeOffset.UtcNow.UtcTicks;
        /// <summary>
        /// Set when the relay sends "closed"; once set, the receive loop stops after the current
        /// message.
        /// </summary>
        TunnelEndReason? end;
        /// <summary>
        /// The relay's close code, read by RunAsync to tell a replaced tunnel from a closed one.
        /// </summary>
        WebSocketCloseStatus? closeStatus;
        /// <summary>
        /// Set on hello, so the caller can reset its backoff.
        /// </summary>
        bool established;

        public Connection(TunnelClient owner, ClientWebSocket relay, HttpClient http, CancellationToken cancellationToken)
        {
            this.owner = owner;
            this.relay = relay;
            this.http = http;
            // Linked to the tunnel's lifetime token; every request and socket token links to this
            // one, so cancelling it stops them all.
            cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }

        ILogger Logger => owner.logger;
        string TunnelId => owner.assignment.Id;

        public async Task<(TunnelEndReason? ended, bool established)> RunAsync()
        {
            // Both loops start before receiving so the hello can be answered and pings go out from
            // the start.
            var sending = SendLoopAsync();
            var heartbeat = HeartbeatLoopAsync();
            try
            {
                // Returns normally on a relay close or after a "closed" message; any failure is
                // caught below.
                await ReceiveLoopAsync();
            }
            catch (Exception exception) when (
                exception is WebSocketException or OperationCanceledException or IOException)
            {
                // Normal ways for the relay link to end: error, close, or this app stopping.
                Logger.LogDebug(exception, "Relay connection for {TunnelId} ended", TunnelId);
            }
            catch (Exception exception)
            {
                // Anything else — e.g. a message from the relay this build can't parse
                // (an exception inside an async void handler would otherwise take down
                // the whole agent process) — is just a dead connection: reconnect.
                Logger.LogWarning(exception, "Relay connection for {TunnelId} failed on an unexpected message; reconnecting", TunnelId);
            }
            finally
            {
                // Cancelling first stops the send and heartbeat loops and every request and socket
                // token linked to this source.
                await cts.CancelAsync();
                foreach (var request in requests.Values) request.Cancel();
                foreach (var socket in sockets.Values) socket.Abort();
                // Abort rather than a close handshake: the link is already ending and nothing more
                // is sent on it.
                relay.Abort();
                // The continuations swallow the loops' cancellation exceptions, so waiting here
                // never throws, and cts is disposed only after both loops are done with it.
                await Task.WhenAll(sending.ContinueWith(static _ => { }),
                    heartbeat.ContinueWith(static _ => { }));
                cts.Dispose();
            }

            // A "closed" message takes priority; otherwise close code 4000 means Replaced, 4001
            // means Closed, and any other close or a drop yields null, which reconnects.
            end ??= closeStatus switch
            {
                (WebSocketCloseStatus)CloseReplaced => TunnelEndReason.Replaced,
                (WebSocketCloseStatus)CloseClosed => TunnelEndReason.Closed,
                _ => null,
            };
            return (end, established);
        }

        async Task SendLoopAsync()
        {
            // The channel is never completed, so this loop ends only through cancellation of cts.
            await foreach (var (data, type, isSocketData) in outgoing.Reader.ReadAllAsync(cts.Token))
            {
                // The single caller of SendAsync on the relay, so whole messages never interleave.
                await relay.SendAsync(data, type, endOfMessage: true, cts.Token);
                // Released only after the relay accepted the bytes, so the socket budget counts
                // data still waiting here.
                if (isSocketData) ReleaseSocketBudget(data.Length);
            }
        }

        async Task HeartbeatLoopAsync()
        {
            using var timer = new PeriodicTimer(HeartbeatInterval);
            while (await timer.WaitForNextTickAsync(cts.Token))
            {
                // Any data chunk counts as activity, so a relay that keeps sending needs no
                // explicit reply to the pings.
                if (DateTimeOffset.UtcNow.UtcTicks - Interlocked.Read(ref lastReceivedTicks) > SilenceLimit.Ticks)
                {
                    Logger.LogInformation("Relay connection for {TunnelId} went silent", TunnelId);
                    // Aborting makes the pending ReceiveAsync throw, which ends RunAsync and leads
                    // to a reconnect.
                    relay.Abort();
                    return;
                }
                // Queued behind any other outgoing messages rather than sent directly.
                SendJson(new { t = "ping" });
            }
        }

        async Task ReceiveLoopAsync()
        {
            // One receive returns at most this many bytes; longer relay messages arrive as several
            // fragments and are joined in the stream below.
            var buffer = new byte[ChunkSize + 1024];
            using var message = new MemoryStream();
            while (relay.State == WebSocketState.Open)
            {
                var result = await relay.ReceiveAsync(buffer, cts.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    closeStatus = result.CloseStatus;
                    return;
                }
                // Only data updates the silence clock; a close message returns before it.
                Interlocked.Exchange(ref lastReceivedTicks, DateTimeOffset.UtcNow.UtcTicks);
                message.Write(buffer, 0, result.Count);
                if (message.Length > MaxRelayMessageBytes)
                    throw new InvalidDataException("Relay message too large");
                // Fragments are collected until the relay marks the end of the message.
                if (!result.EndOfMessage) continue;

                // The payload points into the stream's own buffer, valid only until SetLength(0)
                // below, so handlers copy what they keep and the frame handler is awaited before
                // the buffer is reused.
                var payload = message.GetBuffer().AsMemory(0, (int)message.Length);
                // Binary messages are frames; everything else is parsed as JSON control.
                if (result.MessageType == WebSocketMessageType.Binary)
                    await OnFrameAsync(payload);
                else
                    OnMessage(payload.Span);
                message.SetLength(0);
                // Lets a "closed" message end the connection without waiting for the relay's
                // close.
                if (end != null) return;
            }
        }

        void OnMessage(ReadOnlySpan<byte> json)
        {
            // A message without "t" or with malformed JSON throws here, which ends the connection
            // through the general catch in RunAsync and reconnects.
            using var document = JsonDocument.Parse(json.ToArray());
            var root = document.RootElement;
            // Unknown message types fall through the switch and are ignored.
            switch (root.GetProperty("t").GetString())
            {
                case "hello":
                    publicOrigin = root.GetProperty("publicOrigin").GetString() ?? "";
                    // A missing version is read as protocol 1; the version and capabilities are
                    // only logged.
                    var version = root.TryGetProperty("v", out var v) ? v.GetInt32() : 1;
                    var caps = root.TryGetProperty("caps", out var c)
                        ? string.Join(',', c.EnumerateArray().Select(static e => e.GetString()))
                        : "";
                    Logger.LogDebug("Relay speaks protocol {Protocol} with capabilities [{Capabilities}] for {TunnelId}",
                        version, caps, TunnelId);
                    established = true;
                    owner.connected = true;
                    Logger.LogInformation("Remote connection {TunnelId} open at {PublicOrigin}", TunnelId, publicOrigin);
                    // Raised on the receive loop, so a slow handler delays handling of every later
                    // relay message.
                    owner.Opened?.Invoke(publicOrigin);
                    break;

                case "req":
                    OpenRequest(root);
                    break;

                case "req_end":
                    // Completing the upload pipe lets the device see the end of the request body.
                    if (requests.TryGetValue(Id(root), out var uploading)) uploading.CompleteBody();
                    break;

                case "ack":
                    if (requests.TryGetValue(Id(root), out var sender))
                        sender.Acknowledge(root.GetProperty("n").GetInt32());
                    break;

                case "cancel":
                    // Removed first, so the request's later finally has nothing left to remove.
                    if (requests.TryRemove(Id(root), out var cancelled)) cancelled.Cancel();
                    break;

                case "ws_open":
                    OpenSocket(root);
                    break;

                case "ws_close":
                    // Removing it first makes RunSocketAsync's finally skip its own ws_close, so
                    // the relay is not told about a close it started.
                    if (sockets.TryRemove(Id(root), out var closing))
                        closing.RequestClose(NormalizeCloseCode(root.TryGetProperty("code", out var cc) ? cc.GetInt32() : null),
                            root.TryGetProperty("reason", out var r) ? r.GetString() ?? "" : "");
                    break;

                case "closed":
                    var reason = root.TryGetProperty("reason", out var cr) ? cr.GetString() : null;
                    Logger.LogInformation("Relay closed remote connection {TunnelId}: {Reason}", TunnelId, reason);
                    // Any reason other than "expired", including none, ends the tunnel as Closed.
                    end = reason == "expired" ? TunnelEndReason.Expired : TunnelEndReason.Closed;
                    break;
            }
        }

        async Task OnFrameAsync(ReadOnlyMemory<byte> frame)
        {
            // Frame layout: 1 kind byte, a 4-byte big-endian id, then payload; e.g. bytes 01 00 00
            // 00 2A followed by data is a request-body chunk for request 42, and anything shorter
            // than 5 bytes is dropped.
            if (frame.Length < 5) return;
            var kind = frame.Span[0];
            var id = BinaryPrimitives.ReadUInt32BigEndian(frame.Span[1..]);
            var payload = frame[5..];
            switch (kind)
            {
                // Awaited, so a paused upload pipe holds up the relay receive loop until the
                // device reads more; frames for unknown ids are dropped.
                case RequestBodyFrame when requests.TryGetValue(id, out var request):
                    await request.WriteBodyAsync(payload);
                    break;
                case SocketBinaryFrame or SocketTextFrame when sockets.TryGetValue(id, out var socket):
                    // A target that won't drain must cost only its own window: deadlocking the
                    // shared relay socket here would stall or kill every peer on this device.
                    if (!socket.Enqueue(payload.ToArray(), kind == SocketTextFrame ? WebSocketMessageType.Text : WebSocketMessageType.Binary)
                        && sockets.TryRemove(id, out var slow))
                    {
                        Logger.LogInformation("Target WebSocket {SocketId} on {TunnelId} fell behind and was closed", id, TunnelId);
                        // 4002 is inside the application range that NormalizeCloseCode passes
                        // through.
                        SendJson(new { t = "ws_close", id, code = 4002, reason = "Target is not keeping up" });
                        socket.Abort();
                    }
                    break;
            }
        }

        /// <summary>
        /// Ids are unsigned 32-bit, matching the 4 id bytes of binary frames.
        /// </summary>
        static uint Id(JsonElement message) => message.GetProperty("id").GetUInt32();

        static List<(string Name, string Value)> ReadHeaders(JsonElement message)
        {
            var result = new List<(string, string)>();
            // Headers arrive as [name, value] pairs so repeated names survive; a null name or
            // value becomes an empty string.
            foreach (var pair in message.GetProperty("headers").EnumerateArray())
                result.Add((pair[0].GetString() ?? "", pair[1].GetString() ?? ""));
            return result;
        }

        /// <summary>
        /// Rewrites an Origin/Referer header between the public origin and the device's
        /// own origin, so the device content sees requests as self-originated.
        /// </summary>
        string RewriteRequestHeader(string name, string value) =>
            name.Equals("origin", StringComparison.OrdinalIgnoreCase)
            || name.Equals("referer", StringComparison.OrdinalIgnoreCase)
                ? SwapOrigin(value, publicOrigin, owner.targetOrigin)
                : value;

        /// <summary>
        /// The unbounded channel accepts every write while open, so control messages are never
        /// counted against the socket budget.
        /// </summary>
        void SendJson(object message) =>
            outgoing.Writer.TryWrite((JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, false));

        /// <summary>
        /// Builds the 5-byte header that OnFrameAsync reads on the other side: a 10-byte payload
        /// gives a 15-byte frame.
        /// </summary>
        static byte[] Frame(byte kind, uint id, ReadOnlySpan<byte> payload)
        {
            var frame = new byte[5 + payload.Length];
            frame[0] = kind;
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1, 4), id);
            payload.CopyTo(frame.AsSpan(5));
            return frame;
        }

        /// <summary>
        /// Used for response bodies, which are paced by the per-request window instead of the
        /// socket budget.
        /// </summary>
        void SendFrame(byte kind, uint id, ReadOnlySpan<byte> payload) =>
            outgoing.Writer.TryWrite((Frame(kind, id, payload), WebSocketMessageType.Binary, false));

        /// <summary>
        /// Waits until the shared budget has room, then queues the frame; the caller's token
        /// unblocks the wait when its socket ends.
        /// </summary>
        async Task SendSocketFrameAsync(byte kind, uint id, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
        {
            while (true)
            {
                Task? wait;
                lock (socketBudgetGate)
                {
                    // Admission is tested before adding, so one large message can overshoot: with
                    // 1,000,000 bytes queued, a 4 MiB message is still admitted and later frames
                    // wait until the total drops below 1 MiB again.
                    if (queuedSocketBytes < MaxQueuedSocketBytes)
                    {
                        // The 5 header bytes are counted too, matching the frame length that
                        // ReleaseSocketBudget subtracts.
                        queuedSocketBytes += payload.Length + 5;
                        break;
                    }
                    // All waiters share one completion source; when it fires each retries the
                    // check, and any that still find no room wait on a new one.
                    socketBudgetFreed ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    wait = socketBudgetFreed.Task;
                }
                // The wait is outside the lock so the send loop can release budget meanwhile.
                await wait.WaitAsync(cancellationToken);
            }
            outgoing.Writer.TryWrite((Frame(kind, id, payload.Span), WebSocketMessageType.Binary, true));
        }

        void ReleaseSocketBudget(int frameBytes)
        {
            TaskCompletionSource? freed = null;
            lock (socketBudgetGate)
            {
                // frameBytes is the full frame length, header included.
                queuedSocketBytes -= frameBytes;
                if (queuedSocketBytes < MaxQueuedSocketBytes)
                {
                    freed = socketBudgetFreed;
                    socketBudgetFreed = null;
                }
            }
            // Completed outside the lock; with asynchronous continuations the woken senders do not
            // run inside this call.
            freed?.TrySetResult();
        }

        void OpenRequest(JsonElement message)
        {
            var id = Id(message);
            // The callback reports upload bytes the device has read back to the relay as "ack"
            // messages carrying the count.
            var request = new TargetRequest(id, cts.Token, n => SendJson(new { t = "ack", id, n }));
            // Registered before the request starts, so body frames and req_end arriving next find
            // it; a reused id replaces the older entry.
            requests[id] = request;

            var method = new HttpMethod(message.GetProperty("method").GetString()!);
            var upload = message.GetProperty("body").GetBoolean();
            // The relay's path, query included, is appended to the device origin.
            var httpRequest = new HttpRequestMessage(method, owner.targetOrigin + message.GetProperty("path").GetString());
            // Without an upload there is no content, so content-only headers such as Content-Type
            // are dropped below.
            if (upload) httpRequest.Content = request.CreateBodyContent();

            foreach (var (name, rawValue) in ReadHeaders(message))
            {
                if (DroppedRequestHeaders.Contains(name)) continue;
                var value = RewriteRequestHeader(name, rawValue);
                // Content headers are refused by the request header collection, so they are
                // retried on the content.
                if (!httpRequest.Headers.TryAddWithoutValidation(name, value))
                    httpRequest.Content?.Headers.TryAddWithoutValidation(name, value);
            }
            // Runs concurrently so the receive loop can keep feeding this request's body and
            // serving others.
            _ = ForwardRequestAsync(request, httpRequest);
        }

        async Task ForwardRequestAsync(TargetRequest request, HttpRequestMessage httpRequest)
        {
            var headSent = false;
            try
            {
                // Returns as soon as headers arrive, so the body is streamed rather than buffered.
                using var response = await http.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, request.Token);
                var headers = new List<string[]>();
                // Each header value becomes its own [name, value] pair; only Location is
                // rewritten, mapping device URLs back to the public origin.
                foreach (var pair in response.Headers.NonValidated.Concat(response.Content.Headers.NonValidated))
                    foreach (var value in pair.Value)
                        headers.Add([pair.Key, pair.Key.Equals("Location", StringComparison.OrdinalIgnoreCase)
                            ? SwapOrigin(value, owner.targetOrigin, publicOrigin) : value]);

                SendJson(new { t = "res", id = request.Id, status = (int)response.StatusCode, headers });
                // After this point a failure can no longer produce a normal response, so the error
                // message says the response was interrupted.
                headSent = true;

                await using var body = await response.Content.ReadAsStreamAsync(request.Token);
                var buffer = new byte[ChunkSize];
                while (true)
                {
                    // Blocks while this request has a full window of unacknowledged bytes; the
                    // window can be overshot by up to one chunk, e.g. 500 KiB in flight still
                    // admits another 64 KiB read.
                    await request.WaitForWindowAsync();
                    var read = await body.ReadAsync(buffer, request.Token);
                    if (read == 0) break;
                    // Counted before the frame is queued so an ack can never arrive for bytes not
                    // yet counted.
                    request.AddInFlight(read);
                    SendFrame(ResponseBodyFrame, request.Id, buffer.AsSpan(0, read));
                }
                // Sent only after the device body ended cleanly.
                SendJson(new { t = "res_end", id = request.Id });
            }
            catch (OperationCanceledException) when (request.Token.IsCancellationRequested)
            {
                // cancelled by the relay or by this connection ending
            }
            catch (Exception exception)
            {
                Logger.LogDebug(exception, "Request {RequestId} to the target of {TunnelId} failed", request.Id, TunnelId);
                // Before the head is sent, the exception text reaches the relay; afterwards only a
                // generic message.
                SendJson(new { t = "res_error", id = request.Id, message = headSent ? "Response interrupted" : exception.Message });
            }
            finally
            {
                // Runs for every outcome, so a finished request stops receiving acks and body
                // frames.
                requests.TryRemove(request.Id, out _);
                httpRequest.Dispose();
                request.Dispose();
            }
        }

        void OpenSocket(JsonElement message)
        {
            var id = Id(message);
            // Registered before connecting, so frames the relay sends early queue in the socket
            // and are delivered once the pump starts.
            var socket = new TargetSocket(id, cts.Token);
            sockets[id] = socket;

            var protocols = message.GetProperty("protocols").EnumerateArray().Select(static p => p.GetString() ?? "").ToArray();
            var builder = new UriBuilder(owner.targetOrigin + message.GetProperty("path").GetString());
            // Only an https device origin gives wss; every other scheme gives ws.
            builder.Scheme = builder.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
            _ = RunSocketAsync(socket, builder.Uri, ReadHeaders(message), protocols);
        }

        async Task RunSocketAsync(TargetSocket socket, Uri uri, List<(string Name, string Value)> headers, string[] protocols)
        {
            var target = socket.Target;
            // Accepts the device's self-signed certificate, the same as the device HttpClient.
            target.Options.RemoteCertificateValidationCallback = static (_, _, _, _) => true;
            target.Options.Proxy = null;
            foreach (var protocol in protocols) target.Options.AddSubProtocol(protocol);
            foreach (var (name, rawValue) in headers)
            {
                if (DroppedRequestHeaders.Contains(name)) continue;
                // Origin and Referer are rewritten to the device origin here too.
                try { target.Options.SetRequestHeader(name, RewriteRequestHeader(name, rawValue)); }
                catch (ArgumentException) { } // a header ClientWebSocket reserves for itself
            }

            try
            {
                using var openTimeout = CancellationTokenSource.CreateLinkedTokenSource(socket.Token);
                // Ten seconds to open, and the relay's ws_close or the connection ending can
                // cancel it earlier.
                openTimeout.CancelAfter(SocketOpenTimeout);
                await target.ConnectAsync(uri, openTimeout.Token);
            }
            catch (Exception exception)
            {
                Logger.LogDebug(exception, "Target WebSocket {SocketId} on {TunnelId} failed to open", socket.Id, TunnelId);
                // Only sends ws_reject if the relay has not already closed this id.
                if (sockets.TryRemove(socket.Id, out _)) SendJson(new { t = "ws_reject", id = socket.Id });
                socket.Dispose();
                return;
            }

            // The negotiated subprotocol may be null when none was agreed.
            SendJson(new { t = "ws_accept", id = socket.Id, protocol = target.SubProtocol });
            // Starts relay-to-target delivery only after the target is open.
            var pumping = socket.PumpToDeviceAsync();

            try
            {
                var buffer = new byte[ChunkSize];
                using var message = new MemoryStream();
                // Fragments from the target are joined into whole messages before forwarding.
                while (target.State == WebSocketState.Open)
                {
                    var result = await target.ReceiveAsync(buffer, socket.Token);
                    // The target's close ends the loop; its close code is reported in the finally.
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (message.Length > MaxSocketMessageBytes)
                        throw new InvalidDataException("Target WebSocket message too large");
                    if (!result.EndOfMessage) continue;
                    // Awaiting the shared budget stops reading from this target while the relay
                    // link is backed up.
                    await SendSocketFrameAsync(
                        result.MessageType == WebSocketMessageType.Text ? SocketTextFrame : SocketBinaryFrame,
                        socket.Id, message.GetBuffer().AsMemory(0, (int)message.Length), socket.Token);
                    message.SetLength(0);
                }
            }
            catch (Exception exception) when (
                exception is WebSocketException or OperationCanceledException or InvalidDataException or IOException)
            {
                Logger.LogDebug(exception, "Target WebSocket {SocketId} on {TunnelId} ended", socket.Id, TunnelId);
            }
            finally
            {
                // Reports the target's own close status, or 1000 if it gave none, unless the
                // relay's ws_close or a slow-target close already removed the entry.
                if (sockets.TryRemove(socket.Id, out _))
                    SendJson(new { t = "ws_close", id = socket.Id, code = (int?)target.CloseStatus ?? 1000, reason = target.CloseStatusDescription ?? "" });
                // Stops the pump and the target before disposing, and the pump is awaited so
                // nothing still uses the socket when it is disposed.
                socket.Abort();
                await pumping.ContinueWith(static _ => { });
                socket.Dispose();
            }
        }
    }

    /// <summary>
    /// One target request being executed for the relay, plus the bookkeeping that keeps
    /// body bytes we buffer bounded: an upload waits for the target to read it, and a
    /// download waits for the relay to acknowledge writing it — at most FlowWindow bytes
    /// are ever buffered per direction.
    /// </summary>
    sealed class TargetRequest : IDisposable
    {
        /// <summary>
        /// Linked to the connection's token, so both the relay's cancel and a dead connection stop
        /// this request.
        /// </summary>
        readonly CancellationTokenSource cts;
        /// <summary>
        /// Sends "ack" with a byte count to the relay; called from the upload stream as the device
        /// reads.
        /// </summary>
        readonly Action<int> acknowledgeUpload;
        /// <summary>
        /// Null unless the request has an upload body.
        /// </summary>
        Pipe? body;
        /// <summary>
        /// Response bytes sent but not yet acknowledged by the relay, guarded by gate.
        /// </summary>
        long inFlight;
        TaskCompletionSource? windowOpen;
        readonly object gate = new();

        public TargetRequest(uint id, CancellationToken connectionToken, Action<int> acknowledgeUpload)
        {
            Id = id;
            cts = CancellationTokenSource.CreateLinkedTokenSource(connectionToken);
            this.acknowledgeUpload = acknowledgeUpload;
        }

        public uint Id { get; }
        public CancellationToken Token => cts.Token;

        /// <summary>Pipelines buffer and count upload bytes; the agent acknowledges only as the target consumes them.</summary>
        public HttpContent CreateBodyContent()
        {
            // The writer pauses once 1 MiB is buffered and resumes when the device has read it
            // down to 512 KiB.
            body = new Pipe(new PipeOptions(
                pauseWriterThreshold: FlowWindow * 2,
                resumeWriterThreshold: FlowWindow,
                useSynchronizationContext: true));
            // The device HttpClient reads this stream, and every read reports its byte count as an
            // upload ack.
            return new StreamContent(new AcknowledgingStream(body.Reader.AsStream(), acknowledgeUpload));
        }

        /// <summary>Feeds uploaded bytes to the target. Back-pressure from it pauses the relay reader.</summary>
        public async Task WriteBodyAsync(ReadOnlyMemory<byte> payload)
        {
            // Body frames for a request without an upload are dropped.
            if (body == null) return;
            // This await is where pipe back-pressure reaches the relay receive loop.
            try { await body.Writer.WriteAsync(payload, Token); }
            catch (Exception exception) when (exception is OperationCanceledException or InvalidOperationException)
            {
                // Nobody is reading it any more.
            }
        }

        /// <summary>The relay signals the end of the upload.</summary>
        public void CompleteBody() => body?.Writer.Complete();

        /// <summary>
        /// Returns a completed task while under the window; otherwise a task that ends on the next
        /// ack that frees room or on cancellation.
        /// </summary>
        public Task WaitForWindowAsync()
        {
            lock (gate)
            {
                if (inFlight < FlowWindow) return Task.CompletedTask;
                // Concurrent waiters share one completion source, cleared when it fires.
                windowOpen ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                return windowOpen.Task.WaitAsync(Token);
            }
        }

        public void AddInFlight(int bytes)
        {
            lock (gate) inFlight += bytes;
        }

        public void Acknowledge(int bytes)
        {
            TaskCompletionSource? opened = null;
            lock (gate)
            {
                inFlight -= bytes;
                // Wakes the sender only once the count drops back under the window, e.g. 576 KiB
                // in flight and a 64 KiB ack leaves 512 KiB, still not below the window, so the
                // sender keeps waiting.
                if (inFlight < FlowWindow)
                {
                    opened = windowOpen;
                    windowOpen = null;
                }
            }
            opened?.TrySetResult();
        }

        public void Cancel()
        {
            // The token source may already be gone: ForwardRequestAsync disposes the
            // request in its finally while a concurrent req_end/ack/cancel can still reach
            // here, and cancelling a disposed source would throw.
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
            // Failing the writer with an exception makes the device request's body read fail
            // instead of seeing a normal end.
            body?.Writer.Complete(new OperationCanceledException());
        }

        public void Dispose()
        {
            // Completing the writer here ensures a request ending without req_end still closes its
            // upload pipe.
            body?.Writer.Complete();
            cts.Dispose();
        }
    }

    /// <summary>
    /// Reports each upload chunk the target's server accepts back to the flow control —
    /// the agent feeds uploaded bytes straight into HttpClient, so that is the best
    /// measure of what the target is consuming.
    /// </summary>
    sealed class AcknowledgingStream(Stream inner, Action<int> acknowledge) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// Only reads that return data are acknowledged; a read of 0 marks the end of the upload.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var read = await inner.ReadAsync(buffer, cancellationToken);
            if (read > 0) acknowledge(read);
            return read;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        /// <summary>
        /// The synchronous path blocks on the asynchronous read so both paths acknowledge the same
        /// way.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer, offset, count).GetAwaiter().GetResult();

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// Disposing this wrapper also disposes the pipe reader stream.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// One target WebSocket the relay is bridging. Owns the target ClientWebSocket and a
    /// bounded queue of messages waiting to be sent to it, so a target that reads slowly
    /// cannot make this agent buffer without limit.
    /// </summary>
    sealed class TargetSocket : IDisposable
    {
        /// <summary>
        /// Messages from the relay waiting to go to the target WebSocket; an entry with null Data
        /// is a close request carrying its code and reason.
        /// </summary>
        readonly Channel<(byte[]? Data, WebSocketMessageType Type, int CloseCode, string CloseReason)> toDevice =
            Channel.CreateUnbounded<(byte[]?, WebSocketMessageType, int, string)>(new UnboundedChannelOptions { SingleReader = true });
        readonly CancellationTokenSource cts;
        /// <summary>
        /// Bytes queued for the target but not yet sent, updated with Interlocked from the receive
        /// loop and the pump.
        /// </summary>
        long pendingBytes;

        public TargetSocket(uint id, CancellationToken connectionToken)
        {
            Id = id;
            cts = CancellationTokenSource.CreateLinkedTokenSource(connectionToken);
        }

        public uint Id { get; }
        public ClientWebSocket Target { get; } = new();
        public CancellationToken Token => cts.Token;

        /// <summary>False when the target has fallen too far behind to queue any more.</summary>
        public bool Enqueue(byte[] data, WebSocketMessageType type) =>
            Interlocked.Add(ref pendingBytes, data.Length) <= MaxPendingToTargetBytes
            && toDevice.Writer.TryWrite((data, type, 0, ""));

        public void RequestClose(int code, string reason)
        {
            // The close is queued behind messages already waiting, so they are sent first.
            toDevice.Writer.TryWrite((null, WebSocketMessageType.Close, code, reason));
            // Completing the writer makes later Enqueue calls fail and lets the pump finish after
            // the close.
            toDevice.Writer.TryComplete();
        }

        public async Task PumpToDeviceAsync()
        {
            try
            {
                // Sends in arrival order until the queue completes or the token is cancelled.
                await foreach (var (data, type, closeCode, closeReason) in toDevice.Reader.ReadAllAsync(Token))
                {
                    if (data == null)
                    {
                        // The close gets its own five-second limit, separate from the socket's
                        // token.
                        using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        // Sends the close and returns; the receive loop in RunSocketAsync sees the
                        // target's reply and ends the socket.
                        await Target.CloseOutputAsync((WebSocketCloseStatus)closeCode, closeReason, closeTimeout.Token);
                        return;
                    }
                    await Target.SendAsync(data, type, endOfMessage: true, Token);
                    // Freed only after a successful send, so bytes stuck in a send still count
                    // toward the limit.
                    Interlocked.Add(ref pendingBytes, -data.Length);
                }
            }
            catch (Exception exception) when (
                exception is WebSocketException or OperationCanceledException or IOException)
            {
                // The target stopped accepting messages; the receive loop reports it closed.
            }
        }

        public void Abort()
        {
            try { cts.Cancel(); } catch (ObjectDisposedException) { } // mirrors TargetRequest.Cancel
            // Completing the queue lets a pump waiting on an empty channel finish.
            toDevice.Writer.TryComplete();
            // Aborting fails any pending receive or send on the target at once.
            Target.Abort();
        }

        public void Dispose()
        {
            // Called only after the pump has ended, so neither loop still uses the target or its
            // token.
            Target.Dispose();
            cts.Dispose();
        }
    }

    /// <summary>
    /// Relay close codes meaning another agent took over this tunnel (4000) or the tunnel was
    /// closed (4001), mapped to end reasons in Connection.RunAsync.
    /// </summary>
    const int CloseReplaced = 4000, CloseClosed = 4001;
}
