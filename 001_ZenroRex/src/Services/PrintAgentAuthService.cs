/*
 * Registers this machine as a device with the cloud service, waits until an operator boards it,
 * keeps its authenticated session and pushes the list of installed printers. The constructor
 * builds a DeviceAuthSession in a suspended state. ExecuteAsync waits for the update service's
 * startup check, then loops: it resumes or suspends the session as update availability allows,
 * registers and polls boarding while the session awaits boarding, and otherwise authenticates once
 * and sleeps until signalled. A concurrent monitor reports printers every two minutes or on
 * request. Session and availability events reset pairing and report state under locks and wake the
 * loops through coalescing semaphores.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using NorveRio.DeviceAuth;
using ZenroRex.Models;

namespace ZenroRex.Services;

public class PrintAgentAuthService : BackgroundService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching for registration
    /// requests and responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Delay between boarding status polls in WaitForBoardingAsync.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Base delay for the onboarding backoff in OnboardingRetryDelay, doubled per consecutive
    /// failure.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Cap for the onboarding backoff.
    /// </summary>
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Longest wait between printer reports; a refresh signal can end the wait sooner.
    /// </summary>
    private static readonly TimeSpan PrinterReportInterval = TimeSpan.FromMinutes(2);

    private readonly IDeviceKeyStore _keyStore;
    private readonly DeviceAuthSession _session;
    private readonly PrinterCatalog _printerCatalog;
    private readonly PrinterWebPageFinder _printerWebPages;
    private readonly IConfiguration _config;
    private readonly UpdateService _updates;
    private readonly ILogger<PrintAgentAuthService> _logger;
    private readonly ClientTelemetryQueue _telemetry;
    private readonly HttpClient _http;
    /// <summary>
    /// Guards pairing status, passphrase, print agent id, the cached printer report state and
    /// replacement of the cloud session token source.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Serializes decisions to suspend or resume the session together with _stopping and
    /// _disconnecting, so a concurrent availability change cannot resume a session that shutdown or
    /// a disconnect has suspended.
    /// </summary>
    private readonly object _availabilityLock = new();
    /// <summary>
    /// Allows only one DisconnectAsync at a time.
    /// </summary>
    private readonly SemaphoreSlim _disconnectGate = new(1, 1);
    /// <summary>
    /// Binary wake-up signal for the main loop; with a maximum count of 1, extra releases are
    /// dropped, so many changes wake the loop once.
    /// </summary>
    private readonly SemaphoreSlim _sessionChanged = new(0, 1);
    /// <summary>
    /// Same coalescing signal for printer refresh requests, consumed by MonitorPrintersAsync.
    /// </summary>
    private readonly SemaphoreSlim _printerRefreshSignal = new(0, 1);
    /// <summary>
    /// Keeps the monitor loop and RefreshPrintersAsync from reporting at the same time.
    /// </summary>
    private readonly SemaphoreSlim _printerSyncGate = new(1, 1);
    private bool _stopping;
    private bool _disconnecting;
    private PrintAgentPairingStatus _status;
    private string? _passphrase;
    /// <summary>
    /// Volatile because the main loop reads it outside _availabilityLock.
    /// </summary>
    private volatile bool _authenticationAllowed;
    /// <summary>
    /// 1 means one authentication attempt is pending; it is swapped atomically so it is consumed
    /// once. It starts at 1 so the first allowed pass authenticates.
    /// </summary>
    private int _needsAuthentication = 1;
    private string? _printAgentId;
    private string[]? _lastReportedPrinters;
    private IReadOnlyList<PrinterWebPage>? _lastReportedWebPages;
    private DateTimeOffset? _lastPrinterReportAt;
    private string? _printerReportError;
    /// <summary>
    /// Starts at the minimum value, so the first unchanged sync trace is always kept.
    /// </summary>
    private DateTimeOffset _lastUnchangedPrinterTraceAt;
    /// <summary>
    /// Replaced whenever the session loses authentication or switches to another print agent id.
    /// </summary>
    private CancellationTokenSource _cloudSessionCancellation = new();
    /// <summary>
    /// Set to 1 by the first Dispose call.
    /// </summary>
    private int _disposed;

    public PrintAgentAuthService(
        IDeviceKeyStore keyStore,
        PrinterCatalog printerCatalog,
        PrinterWebPageFinder printerWebPages,
        IConfiguration config,
        HttpClient http,
        UpdateService updates,
        ClientTelemetryQueue telemetry,
        ILogger<PrintAgentAuthService> logger)
    {
        _keyStore = keyStore;
        _printerCatalog = printerCatalog;
        _printerWebPages = printerWebPages;
        _config = config;
        _updates = updates;
        _telemetry = telemetry;
        _logger = logger;
        _http = http;
        // A missing base URL fails construction; the trailing slash is trimmed so request paths
        // join with a single slash.
        var baseUrl = config["NorverioBaseUrl"]?.TrimEnd('/')
            ?? throw new InvalidOperationException("NorverioBaseUrl is not configured.");
        // Session messages are logged as information, or as warnings when they carry an exception.
        _session = new DeviceAuthSession(
            new(http, baseUrl, keyStore),
            (message, exception) =>
            {
                if (exception is null) _logger.LogInformation("{AuthMessage}", message);
                else _logger.LogWarning(exception, "{AuthMessage}", message);
            });
        // The session starts suspended; it only begins authenticating once
        // OnUpdateAvailabilityChanged finds authentication allowed and resumes it.
        _session.Suspend();
        // These three subscriptions are removed again in Dispose.
        _session.SessionChanged += OnSessionChanged;
        _session.Authenticated += OnAuthenticated;
        _updates.AvailabilityChanged += OnUpdateAvailabilityChanged;
    }

    public (PrintAgentPairingStatus Status, string? Passphrase) GetPairingState()
    {
        // Both values are read under one lock so the pair is consistent.
        lock (_lock) return (_status, _passphrase);
    }

    public (string AccessToken, string TenantId, string PrintAgentId)? GetValidAccessToken()
    {
        // Reads the claims of the session's current token without checking its signature; returns
        // null when there is no token or the claims are unusable.
        var accessToken = _session.ValidAccessToken;
        if (accessToken is null) return null;
        try
        {
            // Converts the base64url payload segment to padded standard base64: a 10-character
            // segment becomes (10 + 3) / 4 * 4 = 12 characters with two '=' added, then '-' and
            // '_' become '+' and '/'.
            var payload = accessToken.Split('.')[1].PadRight((accessToken.Split('.')[1].Length + 3) / 4 * 4, '=')
                .Replace('-', '+').Replace('_', '/');
            using var claims = JsonDocument.Parse(Convert.FromBase64String(payload));
            // Both sb_tenant and sub must be non-blank strings; if either is missing or blank, the
            // result is null.
            return claims.RootElement.TryGetProperty("sb_tenant", out var tenant)
                && tenant.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(tenant.GetString())
                && claims.RootElement.TryGetProperty("sub", out var printAgent)
                && printAgent.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(printAgent.GetString())
                    ? (accessToken, tenant.GetString()!, printAgent.GetString()!)
                    : null;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
        {
            // Malformed base64 or JSON yields null instead of an exception.
            return null;
        }
    }

    private void OnAuthenticated(TimeSpan duration)
    {
        // Records each successful session authentication as a trace, with its duration in whole
        // milliseconds formatted with the invariant culture.
        using var trace = _telemetry.StartTrace("bridge.auth.refresh_token");
        trace.SetAttribute("duration_ms", ((long)duration.TotalMilliseconds).ToString(System.Globalization.CultureInfo.InvariantCulture));
        trace.SetAttribute("outcome", "token_refreshed");
    }

    /// <summary>Posted once for each completed cloud printer-list synchronization.</summary>
    public event Action? PrintersSynchronized;
    /// <summary>
    /// Raised at the end of OnSessionChanged, after the pairing and report state has been updated.
    /// </summary>
    public event Action? SessionChanged;

    public CancellationToken CloudSessionToken
    {
        get
        {
            // Read under the lock because OnSessionChanged replaces the source; the token is
            // cancelled when the session loses authentication or changes print agent.
            lock (_lock) return _cloudSessionCancellation.Token;
        }
    }

    public void RequestRevalidation() => _session.RequestRevalidation();

    public async Task DisconnectAsync(CancellationToken ct)
    {
        // Requires a valid token before anything changes; without one it throws and leaves the
        // session as it was.
        await _disconnectGate.WaitAsync(ct);
        try
        {
            var authorization = GetValidAccessToken()
                ?? throw new InvalidOperationException("The bridge has no active NorveRio authorization. Wait for the connection and retry.");
            lock (_availabilityLock)
            {
                // With _disconnecting set, OnUpdateAvailabilityChanged computes allowed as false,
                // so the session cannot be resumed while the offboarding request is in flight.
                _disconnecting = true;
                _authenticationAllowed = false;
                _session.Suspend();
            }
            try
            {
                // The constructor has already ensured this setting exists.
                var baseUrl = _config["NorverioBaseUrl"]!.TrimEnd('/');
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{baseUrl}/device/print_agent/offboardings");
                request.Headers.Authorization = new("Bearer", authorization.AccessToken);
                using var res = await _http.SendAsync(request, ct);
                // On a rejected request the passphrase and session are kept, and the finally block
                // below re-evaluates availability.
                if (!res.IsSuccessStatusCode)
                    throw new HttpRequestException(
                        $"NorveRio could not disconnect this bridge ({(int)res.StatusCode}). Check the connection and retry.");
                // Clearing the passphrase makes the main loop request a fresh registration,
                // because it only registers while _passphrase is null.
                lock (_lock) _passphrase = null;
                _session.Clear(suspend: true);
            }
            finally
            {
                // Runs on success and failure: clearing the flag and re-evaluating availability
                // lets the session resume if updates allow, and the release wakes the main loop to
                // act on the new state.
                lock (_availabilityLock) _disconnecting = false;
                OnUpdateAvailabilityChanged();
                try { _sessionChanged.Release(); } catch (SemaphoreFullException) { }
            }
        }
        finally
        {
            _disconnectGate.Release();
        }
    }

    private void OnSessionChanged()
    {
        // The token is decoded before taking the lock, and the later signals and event are raised
        // after the lock is released.
        var authenticated = GetValidAccessToken();
        lock (_lock)
        {
            // Losing authentication or switching to another print agent cancels the current cloud
            // session token; the new source is installed before the old one is cancelled and
            // disposed.
            if (authenticated is null || _printAgentId != authenticated.Value.PrintAgentId)
            {
                var previous = _cloudSessionCancellation;
                _cloudSessionCancellation = new();
                previous.Cancel();
                previous.Dispose();
            }
            if (authenticated is not null)
            {
                // On a print agent switch the cached report is cleared, so the next unforced sync
                // cannot match a null _lastReportedPrinters and always sends a report.
                if (_printAgentId != authenticated.Value.PrintAgentId)
                {
                    _lastReportedPrinters = null;
                    _lastReportedWebPages = null;
                    _lastPrinterReportAt = null;
                    _printerReportError = null;
                }
                _printAgentId = authenticated.Value.PrintAgentId;
                _status = PrintAgentPairingStatus.Boarded;
                _passphrase = null;
            }
            else if (_session.AwaitingBoarding)
            {
                _printAgentId = null;
                _status = _passphrase is null
                    ? PrintAgentPairingStatus.Registering
                    : PrintAgentPairingStatus.ReadyForBoarding;
                _lastReportedPrinters = null;
                _lastReportedWebPages = null;
                _lastPrinterReportAt = null;
                _printerReportError = null;
            }
        }
        // Wakes the main loop, asks the monitor for a printer refresh and then notifies
        // subscribers.
        try { _sessionChanged.Release(); } catch (SemaphoreFullException) { }
        RequestPrinterRefresh();
        SessionChanged?.Invoke();
    }

    private void OnUpdateAvailabilityChanged()
    {
        lock (_availabilityLock)
        {
            // After shutdown has begun, availability changes no longer resume or suspend the
            // session.
            if (_stopping) return;
            // Authentication is allowed only while the update service permits it and no disconnect
            // is in progress; the session is touched only when this result flips.
            var allowed = _updates.CanAuthenticateForTelemetry && !_disconnecting;
            if (_authenticationAllowed != allowed)
            {
                if (allowed)
                {
                    // Resuming marks an authentication as pending, so the main loop authenticates
                    // once after the session is resumed.
                    Interlocked.Exchange(ref _needsAuthentication, 1);
                    _session.Resume();
                }
                else
                {
                    _session.Suspend();
                }
                _authenticationAllowed = allowed;
                try { _sessionChanged.Release(); } catch (SemaphoreFullException) { }
            }
        }
        // A refresh is requested even when nothing changed, because cloud use may have changed
        // independently.
        RequestPrinterRefresh();
    }

    private void StopAuthentication()
    {
        lock (_availabilityLock)
        {
            // Setting _stopping under the same lock ensures no later availability change resumes
            // the session.
            _stopping = true;
            _session.Suspend();
        }
    }

    public void RequestPrinterRefresh()
    {
        // A release on a full semaphore throws SemaphoreFullException, which is ignored because
        // one pending refresh is enough.
        try { _printerRefreshSignal.Release(); } catch (SemaphoreFullException) { }
    }

    public PrinterSyncStatus GetPrinterSyncStatus()
    {
        lock (_lock)
            return new(
                _lastReportedPrinters?.ToArray() ?? Array.Empty<string>(),
                _lastPrinterReportAt,
                _printerReportError);
    }

    public async Task<bool> RefreshPrintersAsync(CancellationToken ct)
    {
        var authenticated = GetValidAccessToken();
        // Without a valid token or cloud permission, it records an error for GetPrinterSyncStatus
        // and returns false without contacting the service.
        if (authenticated is null || !_updates.CanUseCloud)
        {
            lock (_lock) _printerReportError = "NorveRio connection is unavailable.";
            return false;
        }
        var baseUrl = _config["NorverioBaseUrl"]?.TrimEnd('/')
            ?? throw new InvalidOperationException("NorverioBaseUrl is not configured.");
        // force: true sends the report even when the printer list is unchanged.
        return await ReportPrintersAsync(
            baseUrl,
            authenticated.Value.AccessToken,
            authenticated.Value.TenantId,
            authenticated.Value.PrintAgentId,
            force: true,
            ct);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Ensures shutdown suspends the session even while the loop is blocked in an await.
        using var stopAuthentication = stoppingToken.Register(StopAuthentication);
        // Nothing is authenticated or reported before the update service's startup check
        // completes.
        await _updates.WaitForStartupCheckAsync(stoppingToken);
        var baseUrl = _config["NorverioBaseUrl"]!.TrimEnd('/');
        // A separate linked source lets the finally block stop the printer monitor on any exit,
        // not only on shutdown.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // Not awaited here; the monitor runs alongside the loop and is joined in the finally
        // block.
        var printerMonitor = MonitorPrintersAsync(baseUrl, lifetime.Token);
        var onboardingFailures = 0;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await _updates.WaitUntilAuthenticationAllowedAsync(stoppingToken);
                // Re-evaluates availability after each wait, so the check below sees the latest
                // permission.
                OnUpdateAvailabilityChanged();
                // While not allowed, for example during a disconnect, the loop sleeps until a
                // session or availability signal.
                if (!_authenticationAllowed)
                {
                    await _sessionChanged.WaitAsync(stoppingToken);
                    continue;
                }

                // Onboarding path: register only when no passphrase is held, then poll for
                // boarding. A false result means boarding was not confirmed, for example because
                // permission was lost, and the loop re-evaluates.
                if (_session.AwaitingBoarding)
                {
                    try
                    {
                        var jwk = _keyStore.GetPublicKeyJwk();
                        if (_passphrase is null) await RegisterAsync(baseUrl, jwk, stoppingToken);
                        // The failure count resets once registration succeeds or is skipped, so
                        // only consecutive failures grow the backoff.
                        onboardingFailures = 0;
                        if (await WaitForBoardingAsync(baseUrl, jwk, stoppingToken))
                        {
                            Interlocked.Exchange(ref _needsAuthentication, 0);
                            await AuthenticateAsync(stoppingToken);
                        }
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        onboardingFailures++;
                        // For example, the third consecutive failure waits 20 seconds.
                        var retryDelay = OnboardingRetryDelay(onboardingFailures);
                        _logger.LogWarning(ex, "Print agent onboarding failed, retrying in {RetryDelay}", retryDelay);
                        await Task.Delay(retryDelay, stoppingToken);
                    }
                    continue;
                }

                // Consumes the pending flag atomically, so one signal yields at most one
                // authentication, then sleeps until the next signal.
                if (Interlocked.Exchange(ref _needsAuthentication, 0) == 1)
                    await AuthenticateAsync(stoppingToken);
                await _sessionChanged.WaitAsync(stoppingToken);
            }
        }
        finally
        {
            // Stops authentication, cancels the monitor and waits for it; only the cancellation
            // caused by this shutdown is swallowed.
            StopAuthentication();
            await lifetime.CancelAsync();
            try { await printerMonitor; } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        }
    }

    internal static TimeSpan OnboardingRetryDelay(int consecutiveFailures)
    {
        // Doubles from 5 seconds per consecutive failure: 1 gives 5 s, 2 gives 10 s, 7 gives 320
        // s, capped to 300 s. Zero or negative counts give 5 s, and clamping the shift at 16 keeps
        // the multiplication within a long.
        var multiplier = 1L << Math.Clamp(consecutiveFailures - 1, 0, 16);
        return TimeSpan.FromTicks(Math.Min(MaxRetryDelay.Ticks, RetryDelay.Ticks * multiplier));
    }

    private async Task AuthenticateAsync(CancellationToken ct)
    {
        // Failures are logged and swallowed unless the caller's token was cancelled, so a failed
        // authentication does not end the loop and the next signal can try again.
        try { await _session.AuthenticateAsync(ct); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Print agent authentication failed");
        }
    }

    private async Task MonitorPrintersAsync(string baseUrl, CancellationToken ct)
    {
        // Each pass sends an unforced report when cloud use is allowed and a token is valid. It
        // then waits for the two-minute delay or a refresh signal, whichever comes first.
        while (!ct.IsCancellationRequested)
        {
            var authenticated = GetValidAccessToken();
            if (_updates.CanUseCloud && authenticated is not null)
                await ReportPrintersAsync(
                    baseUrl,
                    authenticated.Value.AccessToken,
                    authenticated.Value.TenantId,
                    authenticated.Value.PrintAgentId,
                    force: false,
                    ct);
            // Cancelling the losing wait afterwards keeps an abandoned semaphore wait from
            // consuming a later refresh signal.
            using var waitCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var periodicDelay = Task.Delay(PrinterReportInterval, waitCancellation.Token);
            var refreshSignal = _printerRefreshSignal.WaitAsync(waitCancellation.Token);
            var completed = await Task.WhenAny(periodicDelay, refreshSignal);
            await waitCancellation.CancelAsync();
            // Shutdown surfaces here as an exception, which ExecuteAsync's finally block absorbs.
            // A failed report is not acted on; the next pass retries.
            ct.ThrowIfCancellationRequested();
            if (ReferenceEquals(completed, refreshSignal))
            {
                // Treat bursts of refresh requests as one refresh.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
        }
    }

    private async Task RegisterAsync(string baseUrl, DeviceKeyJwk jwk, CancellationToken ct)
    {
        // Sends the device's public key and a name built from the machine name, then stores the
        // returned boarding passphrase.
        using var trace = _telemetry.StartTrace("bridge.auth.register");
        try
        {
            var registration = new DeviceRegistrationRequest(
                jwk,
                "ZenroRex/" + Environment.MachineName,
                "NORVERIO_BRIDGE");
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{baseUrl}/public/device_registrations")
            {
                Content = System.Net.Http.Json.JsonContent.Create(registration, options: JsonOptions)
            };
            // The traceparent header lets the service correlate this request with the telemetry
            // trace.
            request.Headers.TryAddWithoutValidation("traceparent", trace.Traceparent);
            using var res = await _http.SendAsync(request, ct);
            res.EnsureSuccessStatusCode();
            // An empty body is treated as a failure and counts toward the onboarding backoff.
            var payload = await res.Content.ReadFromJsonAsync<DeviceRegistrationResponse>(JsonOptions, ct)
                ?? throw new InvalidOperationException("Empty device registration response.");
            lock (_lock)
            {
                _status = PrintAgentPairingStatus.ReadyForBoarding;
                _passphrase = payload.DeviceBoardingPassphrase;
            }
            _logger.LogInformation("Print agent ready for boarding");
        }
        catch (Exception exception)
        {
            // The trace is marked failed and the exception rethrown, so ExecuteAsync applies its
            // retry delay.
            trace.Fail(exception);
            throw;
        }
    }

    private async Task<bool> WaitForBoardingAsync(string baseUrl, DeviceKeyJwk jwk, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Returns false as soon as the update service withdraws permission, so the main loop
            // can suspend the session.
            if (!_updates.CanAuthenticateForTelemetry) return false;
            using var res = await _http.PostAsJsonAsync(
                $"{baseUrl}/public/device_registration_status",
                new DeviceRegistrationStatusRequest(jwk),
                JsonOptions,
                ct);
            // A non-success status throws into the onboarding catch in ExecuteAsync; any status
            // other than BOARDED keeps polling every three seconds.
            res.EnsureSuccessStatusCode();
            if (res.IsSuccessStatusCode)
            {
                var status = await res.Content.ReadFromJsonAsync<DeviceRegistrationStatusResponse>(JsonOptions, ct);
                if (status?.DeviceRegistrationStatus == "BOARDED")
                {
                    // The trace is started and disposed immediately, recording the boarding as a
                    // single event.
                    using var trace = _telemetry.StartTrace("bridge.auth.boarded");
                    return true;
                }
            }
            await Task.Delay(PollInterval, ct);
        }
        return false;
    }

    private async Task<bool> ReportPrintersAsync(
        string baseUrl,
        string accessToken,
        string tenantId,
        string printAgentId,
        bool force,
        CancellationToken ct)
    {
        // The gate is taken outside the try blocks and released only in the outer finally.
        await _printerSyncGate.WaitAsync(ct);
        using var trace = _telemetry.StartTrace(
            "bridge.printers.sync", new Dictionary<string, string> { ["forced"] = force.ToString() });
        try
        {
            string[] printers;
            try
            {
                using (var enumeration = trace.Begin("bridge.printers.enumerate"))
                {
                    try
                    {
                        // Deduplicate installed queue names and sort them ordinally.
                        printers = _printerCatalog
                            .GetPrinterNames("cloud_sync", trace.Traceparent)
                            .Distinct(StringComparer.Ordinal)
                            .OrderBy(name => name, StringComparer.Ordinal)
                            .ToArray();
                        // Records how many distinct printer names were found for this enumeration.
                        enumeration.SetAttribute("printer_count", printers.Length.ToString());
                    }
                    catch (Exception exception)
                    {
                        enumeration.Fail(exception);
                        throw;
                    }
                }
                trace.SetAttribute("printer_count", printers.Length.ToString());

                IReadOnlyList<PrinterWebPage>? webPages;
                using (var webPagePhase = trace.Begin("bridge.printers.web_pages"))
                {
                    // A null result means the address lookup failed; the sync continues with
                    // printers only and keeps the previously cached web pages.
                    webPages = await _printerWebPages.FindAsync(printers, ct);
                    if (webPages is null) webPagePhase.Fail("address_lookup_failed");
                    else webPagePhase.SetAttribute("web_page_count", webPages.Count.ToString());
                }

                lock (_lock)
                {
                    // An unforced sync is skipped when the printers equal the last report and the
                    // web pages are either unknown or equal. After a reset, _lastReportedPrinters
                    // is null, the comparison is not true, and the report is sent.
                    if (!force
                        && _lastReportedPrinters?.SequenceEqual(printers, StringComparer.Ordinal) == true
                        && (webPages is null || _lastReportedWebPages?.SequenceEqual(webPages) == true))
                    {
                        // Skipped syncs count as success. With the two-minute monitor interval,
                        // about one unchanged trace in fifteen is kept.
                        trace.SetAttribute("outcome", "unchanged");
                        // Completing this span gives operators a heartbeat without exporting every probe.
                        if (DateTimeOffset.UtcNow - _lastUnchangedPrinterTraceAt < TimeSpan.FromMinutes(30))
                            trace.Discard();
                        else
                            _lastUnchangedPrinterTraceAt = DateTimeOffset.UtcNow;
                        return true;
                    }
                }

                using (var reportPhase = trace.Begin("bridge.printers.report"))
                {
                    // The body includes webPages only when the lookup succeeded. DashboardPort is
                    // read on each request, and GetValue returns 0 when the setting is missing.
                    using var request = new HttpRequestMessage(
                        HttpMethod.Put,
                        $"{baseUrl}/tenants/{tenantId}/print_agents/{printAgentId}/printers")
                    {
                        Content = webPages is null
                            ? System.Net.Http.Json.JsonContent.Create(new { printers, port = _config.GetValue<int>("DashboardPort") })
                            : System.Net.Http.Json.JsonContent.Create(new
                            {
                                printers,
                                webPages,
                                port = _config.GetValue<int>("DashboardPort")
                            })
                    };
                    request.Headers.Authorization = new("Bearer", accessToken);
                    request.Headers.TryAddWithoutValidation("traceparent", trace.Traceparent);
                    using var res = await _http.SendAsync(request, ct);
                    reportPhase.SetAttribute("http_status", ((int)res.StatusCode).ToString());
                    // A rejected status is stored for GetPrinterSyncStatus and reported as false.
                    if (!res.IsSuccessStatusCode)
                    {
                        reportPhase.Fail("http_rejected");
                        _logger.LogWarning("Reporting printer list failed: {Status}", res.StatusCode);
                        lock (_lock)
                            _printerReportError = $"NorveRio rejected printer sync: {res.StatusCode}.";
                        return false;
                    }
                    lock (_lock)
                    {
                        // If the session's token changed while the request was in flight, the
                        // result is not cached and false is returned.
                        if (_session.ValidAccessToken != accessToken) return false;
                        _lastReportedPrinters = printers;
                        if (webPages is not null) _lastReportedWebPages = webPages;
                        _lastPrinterReportAt = DateTimeOffset.UtcNow;
                        _printerReportError = null;
                    }
                    _logger.LogInformation(
                        "Printer list synchronized with NorveRio: printAgentId={PrintAgentId} count={PrinterCount} forced={Forced}",
                        printAgentId,
                        printers.Length,
                        force);
                    // Raised after the cache is updated and outside the lock.
                    PrintersSynchronized?.Invoke();
                    trace.SetAttribute("outcome", "reported");
                    return true;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                trace.Cancel();
                throw;
            }
            catch (Exception ex)
            {
                trace.Fail(ex);
                _logger.LogError(ex, "Failed to report printer list");
                lock (_lock)
                    _printerReportError = "Printer sync failed. Check the bridge logs.";
                return false;
            }
        }
        finally
        {
            _printerSyncGate.Release();
        }
    }

    public override void Dispose()
    {
        // The atomic exchange lets only the first call run the teardown. It unsubscribes from the
        // events before disposing the session, then cancels the current cloud session token.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; }
        _updates.AvailabilityChanged -= OnUpdateAvailabilityChanged;
        _session.SessionChanged -= OnSessionChanged;
        _session.Authenticated -= OnAuthenticated;
        _session.Dispose();
        _cloudSessionCancellation.Cancel();
        _cloudSessionCancellation.Dispose();
        base.Dispose();
    }
}
