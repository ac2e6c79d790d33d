/*
 * Keeps the bridge's running tunnel clients in step with the remote connections the cloud service
 * lists for this print agent. A background loop waits on a one-permit signal and then runs a
 * reconcile pass. Each pass fetches the list, cancels tunnels that are no longer listed and starts
 * valid new ones. A gate serializes these passes with closes requested from the local UI. Session
 * changes, the local enable switch and RequestReconcile callers raise the signal, and each tunnel
 * runs on its own task, removing itself from the shared dictionary when it ends.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZenroRex.Services;

public sealed class TunnelService : BackgroundService
{
    private readonly HttpClient _http;
    private readonly PrintAgentAuthService _auth;
    private readonly UpdateService _updates;
    private readonly SettingsStore _settings;
    private readonly ClientTelemetryQueue _telemetry;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<TunnelService> _logger;
    private readonly bool _allowInsecureRelay;
    private readonly string _norverioUrl;
    /// <summary>
    /// Holds at most one permit, so any number of reconcile requests made while one is pending
    /// collapse into a single further pass.
    /// </summary>
    private readonly SemaphoreSlim _reconcileSignal = new(0, 1);
    /// <summary>
    /// Serializes reconcile passes with CloseOnBridgeAsync.
    /// </summary>
    private readonly SemaphoreSlim _assignmentsGate = new(1, 1);
    /// <summary>
    /// Keyed by assignment id; Start adds entries and RunAsync removes them when the tunnel task
    /// finishes.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveTunnel> _active = new();
    /// <summary>
    /// Shared by OnSessionChanged and the start step in ReconcileAsync, so the token check plus
    /// Start cannot interleave with stopping every tunnel on sign-out.
    /// </summary>
    private readonly object _sessionLock = new();
    /// <summary>
    /// Set in ExecuteAsync; Start links each tunnel's cancellation to it and CloseAsync uses it for
    /// the close report.
    /// </summary>
    private CancellationToken _stoppingToken;

    public TunnelService(
        IConfiguration config,
        IHostEnvironment environment,
        HttpClient http,
        PrintAgentAuthService auth,
        UpdateService updates,
        SettingsStore settings,
        ClientTelemetryQueue telemetry,
        ILoggerFactory loggerFactory)
    {
        _http = http;
        _auth = auth;
        _updates = updates;
        _settings = settings;
        _telemetry = telemetry;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<TunnelService>();
        // Plain http relays are accepted only in the Development environment.
        _allowInsecureRelay = environment.IsDevelopment();
        // The trailing slash is trimmed because request URLs are built by appending paths; a
        // missing setting makes construction fail.
        _norverioUrl = config["NorverioBaseUrl"]?.TrimEnd('/')
            ?? throw new InvalidOperationException("NorverioBaseUrl is not configured");
        // Unsubscribed in Dispose.
        _auth.SessionChanged += OnSessionChanged;
    }

    private void OnSessionChanged()
    {
        lock (_sessionLock)
        {
            // When no valid token remains, every running tunnel is cancelled; the reconcile
            // request below is made either way, so a new sign-in picks up its assignments.
            if (_auth.GetValidAccessToken() == null)
            {
                foreach (var id in _active.Keys) Stop(id);
            }
        }
        RequestReconcile();
    }

    public void RequestReconcile()
    {
        // Releasing a full semaphore throws; that case means a pass is already pending and will
        // see the latest state.
        try { _reconcileSignal.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>Snapshot of the tunnels currently open through this bridge, for the local UI.</summary>
    public IReadOnlyList<RemoteConnectionStatus> GetConnections()
        => [.. _active.Values
            .Select(t => new RemoteConnectionStatus(
                t.Assignment.Id,
                t.Assignment.TargetUrl.ToString(),
                t.Assignment.ExpiresAt,
                t.Client.Connected))
            .OrderBy(t => t.ExpiresAt)];

    /// <summary>Turns remote access on or off and closes tunnels already running.</summary>
    public async Task SetEnabledAsync(bool enabled)
    {
        await _settings.SetRemoteAccessEnabledAsync(enabled);
        _logger.LogInformation(
            "Remote access {State} on this bridge",
            enabled ? "enabled" : "disabled");
        // Disabling cancels each running tunnel and reports REMOTE_ACCESS_DISABLED; enabling only
        // requests a pass, which then starts listed tunnels.
        if (enabled) RequestReconcile();
        else foreach (var id in _active.Keys) await CloseAsync(id, "REMOTE_ACCESS_DISABLED");
    }

    /// <summary>Closes one tunnel from the local UI.</summary>
    public async Task<bool> CloseOnBridgeAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        await _assignmentsGate.WaitAsync(cancellationToken);
        try
        {
            // An unknown id returns false without contacting the server. The close is sent before
            // stopping, so if the call throws, the tunnel keeps running and the exception reaches
            // the caller.
            if (!_active.ContainsKey(id)) return false;
            await SendCloseAsync(id, "CLOSED_ON_BRIDGE", cancellationToken);
            Stop(id);
            return true;
        }
        finally
        {
            _assignmentsGate.Release();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _stoppingToken = stoppingToken;
        try
        {
            // No pass runs until the update service's startup check completes.
            await _updates.WaitForStartupCheckAsync(stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // Nothing is reconciled until the first RequestReconcile.
                await _reconcileSignal.WaitAsync(stoppingToken);
                await ReconcileAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    private async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        await _assignmentsGate.WaitAsync(cancellationToken);
        try
        {
            // Skips the pass when the update service blocks cloud use or there is no valid
            // session; the token is kept to compare before each start.
            if (!_updates.CanUseCloud || _auth.GetValidAccessToken() is not var (token, tenantId, printAgentId))
                return;

            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"{_norverioUrl}/tenants/{tenantId}/print_agents/{printAgentId}/remote_connections");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await _http.SendAsync(request, cancellationToken);
            // A 404 leaves running tunnels untouched.
            if (response.StatusCode == HttpStatusCode.NotFound) return; // no tunnel capability
            response.EnsureSuccessStatusCode();
            // A null JSON body counts as an empty list, which cancels every running tunnel.
            var listed = await response.Content
                .ReadFromJsonAsync<List<RemoteConnectionAssignment>>(cancellationToken)
                ?? [];

            // Close sessions that are no longer listed (server closed, expired, or disabled).
            foreach (var id in _active.Keys.Except(listed.Select(c => c.Id)))
                Stop(id);

            // Open authorized connections the bridge does not run yet. The
            // local setting wins over server instructions.
            var enabled = await _settings.GetRemoteAccessEnabledAsync();
            // Example: active {a, b} and listed {b, c} cancels a, keeps b and considers only c
            // here.
            foreach (var connection in listed.Where(c => !_active.ContainsKey(c.Id)))
            {
                // While disabled, each new listing is closed on the server rather than ignored,
                // and this repeats on every pass.
                if (!enabled)
                {
                    await ReportClosedAsync(
                        connection.Id,
                        "REMOTE_ACCESS_DISABLED",
                        cancellationToken);
                    continue;
                }

                var assignment = ToAssignment(connection);
                if (assignment == null)
                {
                    await ReportClosedAsync(
                        connection.Id,
                        "INVALID_TARGET",
                        cancellationToken);
                    continue;
                }

                // Because OnSessionChanged takes the same lock, a sign-out either happens before
                // this check, so the token differs, or after Start, so the new tunnel is
                // cancelled.
                lock (_sessionLock)
                {
                    // The session might have ended while we were talking to the
                    // server; only start the tunnel for the same signed-in session.
                    if (_auth.GetValidAccessToken()?.AccessToken == token)
                        Start(assignment);
                }
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The failure is only logged; the next pass waits for another signal.
            _logger.LogWarning(ex, "Remote connection reconciliation failed");
        }
        finally
        {
            _assignmentsGate.Release();
        }
    }

    /// <summary>Accepts only http(s) targets without user info, relayed over https.</summary>
    private TunnelAssignment? ToAssignment(RemoteConnectionAssignment connection)
    {
        // For example, a user:pw@ host part is rejected for its user info, and an ftp target is
        // rejected for its scheme.
        if (!Uri.TryCreate(connection.TargetUrl, UriKind.Absolute, out var target)
            || target.Scheme is not ("http" or "https")
            || target.UserInfo.Length > 0) return null;

        if (!Uri.TryCreate(connection.RelayUrl, UriKind.Absolute, out var relay)
            || (relay.Scheme != Uri.UriSchemeHttps && !(_allowInsecureRelay && relay.Scheme == Uri.UriSchemeHttp)))
            return null;

        // The id and bridge token must both be non-empty.
        if (string.IsNullOrEmpty(connection.Id) || string.IsNullOrEmpty(connection.BridgeToken)) return null;

        return new TunnelAssignment(connection.Id, target, relay, connection.BridgeToken, connection.ExpiresAt);
    }

    private void Start(TunnelAssignment assignment)
    {
        var client = new TunnelClient(assignment, _loggerFactory.CreateLogger<TunnelClient>());
        // Linked so host shutdown cancels every tunnel while Stop can cancel one.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(_stoppingToken);
        var active = new ActiveTunnel(assignment, client, stop);
        // On a duplicate id the new source is disposed and the client is never run.
        if (!_active.TryAdd(assignment.Id, active))
        {
            stop.Dispose();
            return;
        }

        _logger.LogInformation("Opening remote connection {TunnelId} to {Target}", assignment.Id, assignment.TargetUrl.Authority);
        // Not awaited; RunAsync catches its own exceptions and cleans up.
        _ = RunAsync(active);
    }

    private async Task RunAsync(ActiveTunnel active)
    {
        using var trace = _telemetry.StartTrace("bridge.remote_connection", new Dictionary<string, string>
        {
            ["tunnel_id"] = active.Assignment.Id,
            ["target"] = active.Assignment.TargetUrl.Authority,
        });
        try
        {
            var reason = await active.Client.RunAsync(active.Stop.Token);
            // The outcome is the enum name in lower case; among normal endings only Rejected marks
            // the trace failed.
            trace.SetAttribute("outcome", reason.ToString().ToLowerInvariant());
            if (reason == TunnelEndReason.Rejected) trace.Fail("rejected");
            _logger.LogInformation("Remote connection {TunnelId} ended: {Reason}", active.Assignment.Id, reason);
        }
        catch (Exception ex)
        {
            trace.Fail(ex);
            _logger.LogError(ex, "Remote connection {TunnelId} failed", active.Assignment.Id);
        }
        finally
        {
            // Removes the entry only if it is still this instance, so a later tunnel registered
            // under the same id stays.
            _active.TryRemove(new KeyValuePair<string, ActiveTunnel>(active.Assignment.Id, active));
            active.Stop.Dispose();
        }
    }

    private bool Stop(string id)
    {
        if (!_active.TryGetValue(id, out var active)) return false;
        // RunAsync may dispose the source between the lookup and Cancel; that is ignored and true
        // is still returned.
        try { active.Stop.Cancel(); }
        catch (ObjectDisposedException) { }
        return true;
    }

    /// <summary>Stops the local client and tells the server the session is over.</summary>
    private async Task<bool> CloseAsync(string id, string reason)
    {
        var stopped = Stop(id);
        // The server is told only about tunnels that were found running.
        if (stopped) await ReportClosedAsync(id, reason, _stoppingToken);
        return stopped;
    }

    /// <summary>
    /// Errors are logged and swallowed unless the token was cancelled.
    /// </summary>
    private async Task ReportClosedAsync(string id, string reason, CancellationToken cancellationToken)
    {
        try
        {
            await SendCloseAsync(id, reason, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Reporting remote connection {TunnelId} closed failed", id);
        }
    }

    private async Task SendCloseAsync(string id, string reason, CancellationToken cancellationToken)
    {
        // Throws when there is no valid session.
        if (_auth.GetValidAccessToken() is not var (token, tenantId, printAgentId))
            throw new InvalidOperationException("The bridge is not connected to NorveRio.");
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{_norverioUrl}/tenants/{tenantId}/print_agents/{printAgentId}/remote_connections/{Uri.EscapeDataString(id)}/close")
        {
            Content = JsonContent.Create(new { reason }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, cancellationToken);
        // A 404 counts as success, as when the server no longer knows the id.
        if (response.StatusCode != HttpStatusCode.NotFound) response.EnsureSuccessStatusCode();
    }

    public override void Dispose()
    {
        _auth.SessionChanged -= OnSessionChanged;
        base.Dispose();
    }

    /// <summary>
    /// Stop is the per-tunnel source that Stop cancels and RunAsync disposes when the tunnel ends.
    /// </summary>
    private sealed record ActiveTunnel(
        TunnelAssignment Assignment,
        TunnelClient Client,
        CancellationTokenSource Stop);

    /// <summary>
    /// Maps the server's snake_case JSON fields; ToAssignment validates them before use.
    /// </summary>
    private sealed record RemoteConnectionAssignment(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("target_url")] string TargetUrl,
        [property: JsonPropertyName("relay_url")] string RelayUrl,
        [property: JsonPropertyName("bridge_token")] string BridgeToken,
        [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);
}

/// <summary>One tunnel currently open through this bridge, for the local UI.</summary>
public sealed record RemoteConnectionStatus(
    string Id,
    string TargetUrl,
    DateTimeOffset ExpiresAt,
    bool Connected);
