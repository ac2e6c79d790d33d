/*
 * Keeps a server-sent-events stream to the cloud open while cloud use is allowed, and reconnects
 * after a fixed delay whenever the stream fails, ends, the credentials change or cloud use becomes
 * blocked. Stream events are routed by name: remote_connections events ask the tunnel service to
 * reconcile, and print_jobs events either ask the ready-job printer to recover or go to
 * ForwardPrintJobAsync. That method runs network printer checks or POSTs embedded PDF jobs to the
 * local API at the first configured URL. Connection state is written and read under one lock, and
 * each connection attempt records a telemetry trace whose failures are throttled.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LaunchDarkly.EventSource;
using Microsoft.Extensions.Configuration;
using ZenroRex.Models;

namespace ZenroRex.Services;

public class NorverioSseListener : BackgroundService
{
    /// <summary>
    /// Both values are read under the same lock, so a caller never gets a flag and a timestamp from
    /// different updates.
    /// </summary>
    public (bool Connected, DateTimeOffset? LastConnectedAt) GetConnectionStatus()
    {
        lock (_connectionLock) return (_streamConnected, _lastConnectedAt);
    }

    private void SetStreamConnected(bool connected)
    {
        lock (_connectionLock)
        {
            _streamConnected = connected;
            // The timestamp changes only on connect, so after a disconnect it still shows the last
            // successful connection.
            if (connected) _lastConnectedAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Used between reconnect attempts and also while no valid access token is available.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);
    private static readonly HttpClient LocalHttpClient = new();
    private readonly IConfiguration _config;
    private readonly PrintAgentAuthService _authService;
    private readonly UpdateService _updates;
    private readonly ReadyPrintJobPrinter _readyJobs;
    private readonly NetworkPrinterChecker _printerChecker;
    private readonly PrintJobStatusReporter _statusReporter;
    private readonly TunnelService _tunnels;
    private readonly ClientTelemetryQueue _telemetry;
    private readonly ILogger<NorverioSseListener> _logger;
    private readonly string _localBaseUrl;
    private readonly object _connectionLock = new();
    private bool _streamConnected;
    private DateTimeOffset? _lastConnectedAt;
    /// <summary>
    /// Time of the last recorded connection-failure trace; it is reset to default on a successful
    /// open so that the next failure is always reported.
    /// </summary>
    private DateTimeOffset _lastConnectionFailureTraceAt;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public NorverioSseListener(
        IConfiguration config,
        PrintAgentAuthService authService,
        UpdateService updates,
        ReadyPrintJobPrinter readyJobs,
        NetworkPrinterChecker printerChecker,
        PrintJobStatusReporter statusReporter,
        TunnelService tunnels,
        ClientTelemetryQueue telemetry,
        ILogger<NorverioSseListener> logger)
    {
        _config = config;
        _authService = authService;
        _updates = updates;
        _readyJobs = readyJobs;
        _printerChecker = printerChecker;
        _statusReporter = statusReporter;
        _tunnels = tunnels;
        _telemetry = telemetry;
        _logger = logger;
        _localBaseUrl = (config["Urls"] ?? throw new InvalidOperationException("Urls is not configured."))
            .Split(';')[0]
            .TrimEnd('/');
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first connection is not attempted until the startup update check has finished.
        await _updates.WaitForStartupCheckAsync(stoppingToken);
        var norverioBaseUrl = (_config["NorverioBaseUrl"] ?? throw new InvalidOperationException("NorverioBaseUrl is not configured."))
            .TrimEnd('/');

        while (!stoppingToken.IsCancellationRequested)
        {
            await _updates.WaitUntilCloudAllowedAsync(stoppingToken);
            // Cancelled on shutdown, when the auth service's cloud session token is cancelled, or
            // in the finally block below when this connection ends; forwarded jobs receive this
            // token so they stop with the connection.
            using var sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                stoppingToken,
                _authService.CloudSessionToken);
            var auth = _authService.GetValidAccessToken();
            // No trace is started for this case; the loop only waits and tries again.
            if (auth is null)
            {
                await Task.Delay(ReconnectDelay, stoppingToken);
                continue;
            }

            var (accessToken, tenantId, printAgentId) = auth.Value;
            var installedVersion = Uri.EscapeDataString(_updates.GetStatus().InstalledVersion);
            var url = new Uri(
                $"{norverioBaseUrl}/tenants/{tenantId}/print_jobs/stream?bridgeVersion={installedVersion}&payloadTypes=PDF,ZPL&commands=NETWORK_PRINTER_CHECK");
            // True only if more than a minute has passed since the last failure trace. For
            // example, after a failure at 10:00:00 the attempt 3 seconds later gets false and its
            // failure trace is discarded.
            var reportFailure = DateTimeOffset.UtcNow - _lastConnectionFailureTraceAt > TimeSpan.FromMinutes(1);
            using var connectTrace = _telemetry.StartTrace("bridge.stream.connect");

            try
            {
                var opened = 0;
                var config = Configuration.Builder(url)
                    .RequestHeader("Authorization", "Bearer " + accessToken)
                    .RequestHeader("traceparent", connectTrace.Traceparent)
                    .Build();

                using var eventSource = new EventSource(config);
                // Continuations run asynchronously, so code awaiting this task does not run inline
                // on the event source's callback thread.
                var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Set to 1 once this connection is being torn down; the handlers read it so that
                // events arriving during or after Close are ignored.
                var closing = 0;
                // Ends this connection whenever the current token differs from the one used to
                // connect, including when there is no token now, so the loop reconnects with fresh
                // credentials.
                void RestartOnAuthenticationChange()
                {
                    var current = _authService.GetValidAccessToken();
                    if (current?.AccessToken == accessToken) return;
                    Interlocked.Exchange(ref closing, 1);
                    disconnected.TrySetResult();
                }
                _authService.SessionChanged += RestartOnAuthenticationChange;
                // Checked once right after subscribing, to catch a change that happened between
                // reading the token above and attaching the handler.
                RestartOnAuthenticationChange();

                eventSource.Opened += (_, _) =>
                {
                    if (Volatile.Read(ref closing) != 0 || stoppingToken.IsCancellationRequested || !_updates.CanUseCloud) return;
                    SetStreamConnected(true);
                    Interlocked.Exchange(ref opened, 1);
                    // A successful open clears the failure throttle, so the next failure trace is
                    // kept.
                    _lastConnectionFailureTraceAt = default;
                    connectTrace.SetAttribute("outcome", "connected");
                    connectTrace.Dispose();
                    _logger.LogInformation("NorveRio print stream connected");
                    // Each (re)connect triggers job recovery and tunnel reconciliation, so work
                    // announced while the stream was down is picked up.
                    _readyJobs.RequestRecovery();
                    _tunnels.RequestReconcile();
                };
                eventSource.MessageReceived += (_, args) =>
                {
                    if (Volatile.Read(ref closing) != 0 || stoppingToken.IsCancellationRequested || !_updates.CanUseCloud) return;
                    if (args.EventName == "remote_connections")
                    {
                        // Reconciles when the event has no usable target or names this agent;
                        // events aimed at other agents are ignored.
                        if (!TryGetTargetPrintAgentId(args.Message.Data, out var target)
                            || target == printAgentId) _tunnels.RequestReconcile();
                        return;
                    }
                    if (args.EventName != "print_jobs") return;
                    try
                    {
                        using var doc = JsonDocument.Parse(args.Message.Data);
                        // Jobs with a pdfUrl property of any value, or with a ZPL payload type,
                        // are not forwarded. Recovery fetches them instead, unless they target
                        // another agent.
                        if (doc.RootElement.TryGetProperty("pdfUrl", out var _)
                            || (doc.RootElement.TryGetProperty("payloadType", out var payloadType)
                                && payloadType.ValueKind == JsonValueKind.String
                                && payloadType.GetString() == "ZPL"))
                        {
                            if (!TryGetTargetPrintAgentId(args.Message.Data, out var target)
                                || target == printAgentId) _readyJobs.RequestRecovery();
                            return;
                        }

                        // Not awaited; ForwardPrintJobAsync catches its own exceptions, and the
                        // session token cancels it when this connection ends.
                        _ = ForwardPrintJobAsync(args.Message.Data, printAgentId, sessionCancellation.Token);
                    }
                    catch (Exception ex) when (ex is JsonException or InvalidOperationException)
                    {
                        _logger.LogWarning(ex, "Invalid print job notification");
                    }
                };
                eventSource.Error += (_, args) =>
                {
                    // Never-opened streams count as failed connects on the attempt's trace;
                    // streams that drop after opening get a separate disconnected trace.
                    SetStreamConnected(false);
                    if (Volatile.Read(ref closing) == 0 && !stoppingToken.IsCancellationRequested && _updates.CanUseCloud)
                    {
                        if (Volatile.Read(ref opened) == 0)
                        {
                            connectTrace.Fail(args.Exception ?? new InvalidOperationException("Stream connection failed"));
                            if (!reportFailure) connectTrace.Discard();
                            connectTrace.Dispose();
                            _lastConnectionFailureTraceAt = DateTimeOffset.UtcNow;
                            _logger.LogWarning("Norverio print job stream error: {Message}", args.Exception?.Message);
                        }
                        else
                        {
                            using var trace = _telemetry.StartTrace("bridge.stream.disconnected");
                            trace.Fail(args.Exception ?? new InvalidOperationException("Stream disconnected"));
                            _logger.LogInformation("Norverio print job stream disconnected; reconnecting: {Message}", args.Exception?.Message);
                        }
                    }
                    // Completed in every case, including while closing, so the wait below is
                    // released.
                    disconnected.TrySetResult();
                };
                eventSource.Closed += (_, _) =>
                {
                    SetStreamConnected(false);
                    // A close before any open is a failed connect. A close after opening gets an
                    // unexpected_close trace only if nothing has completed the disconnect yet, so
                    // an Error already reported is not traced again.
                    if (Volatile.Read(ref closing) == 0 && !stoppingToken.IsCancellationRequested && _updates.CanUseCloud && Volatile.Read(ref opened) == 0)
                    {
                        connectTrace.Fail("closed_before_open");
                        if (!reportFailure) connectTrace.Discard();
                        connectTrace.Dispose();
                        _lastConnectionFailureTraceAt = DateTimeOffset.UtcNow;
                    }
                    else if (Volatile.Read(ref closing) == 0
                        && Volatile.Read(ref opened) != 0
                        && !disconnected.Task.IsCompleted
                        && _updates.CanUseCloud)
                    {
                        using var trace = _telemetry.StartTrace("bridge.stream.closed");
                        trace.Fail("unexpected_close");
                    }
                    disconnected.TrySetResult();
                };

                _logger.LogInformation("Connecting to Norverio print job stream at {Uri}", url);
                // Shutdown marks the connection as closing and releases the wait at once, without
                // waiting for the stream itself to end.
                using var registration = stoppingToken.Register(() =>
                {
                    Interlocked.Exchange(ref closing, 1);
                    disconnected.TrySetResult();
                });
                // A separate linked source lets the finally block stop the cloud-blocked wait
                // without touching the shutdown token.
                using var waitCancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                var cloudBlocked = _updates.WaitForCloudBlockedAsync(waitCancellation.Token);
                var streamTask = eventSource.StartAsync();
                try
                {
                    // Whichever comes first ends this connection: the stream task, a disconnect or
                    // auth change, or cloud use becoming blocked.
                    var completed = await Task.WhenAny(streamTask, disconnected.Task, cloudBlocked);
                    // When the stream ended for any reason other than a cloud block or shutdown,
                    // the auth service is asked to revalidate, since the credentials may have been
                    // rejected.
                    if (!ReferenceEquals(completed, cloudBlocked)
                        && !stoppingToken.IsCancellationRequested
                        && _updates.CanUseCloud)
                    {
                        _authService.RequestRevalidation();
                    }
                }
                finally
                {
                    // The order matters: the auth handler is detached first, then in-flight
                    // forwards are cancelled, closing is set before Close so its events are
                    // ignored, and finally the stream task is awaited so its exceptions reach the
                    // catch blocks below.
                    _authService.SessionChanged -= RestartOnAuthenticationChange;
                    await sessionCancellation.CancelAsync();
                    Interlocked.Exchange(ref closing, 1);
                    eventSource.Close();
                    await waitCancellation.CancelAsync();
                    await streamTask;
                }
            }
            catch (Exception ex) when (stoppingToken.IsCancellationRequested || !_updates.CanUseCloud)
            {
                _logger.LogDebug(ex, "NorveRio print stream stopped for shutdown or update");
            }
            catch (Exception ex)
            {
                connectTrace.Fail(ex);
                // Throttled attempts still reset the failure timestamp, so a steady run of
                // failures records at most one trace per minute.
                if (!reportFailure) connectTrace.Discard();
                _lastConnectionFailureTraceAt = DateTimeOffset.UtcNow;
                _logger.LogError(ex, "Norverio print job stream connection failed");
            }
            finally
            {
                // Traces that end because of shutdown or a cloud block are marked cancelled rather
                // than left as failures.
                if (!_updates.CanUseCloud || stoppingToken.IsCancellationRequested) connectTrace.Cancel();
                connectTrace.Dispose();
                SetStreamConnected(false);
            }

            if (stoppingToken.IsCancellationRequested) break;
            try
            {
                // A cancelled delay means shutdown, so the loop exits instead of throwing.
                await Task.Delay(ReconnectDelay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Checks are made in this order: target agent, network printer check, ZPL, pdfUrl, and finally
    /// an embedded PDF that is POSTed to the local API.
    /// </summary>
    private async Task ForwardPrintJobAsync(
        string payloadJson,
        string ownPrintAgentId,
        CancellationToken cancellationToken)
    {
        BridgeTrace? deliveryTrace = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Returns only when the payload names a different agent; payloads without a target are
            // handled here.
            if (TryGetTargetPrintAgentId(payloadJson, out var targetPrintAgentId)
                && targetPrintAgentId != ownPrintAgentId) return;

            using var document = JsonDocument.Parse(payloadJson);
            if (document.RootElement.TryGetProperty("type", out var eventType)
                && eventType.ValueKind == JsonValueKind.String
                && eventType.GetString() == "NETWORK_PRINTER_CHECK")
            {
                // Deserialized with web defaults (camelCase, case-insensitive); a JSON null result
                // becomes a JsonException that the general catch logs.
                var checkRequest = JsonSerializer.Deserialize<NetworkPrinterCheckRequest>(
                    payloadJson,
                    JsonOptions)
                    ?? throw new JsonException("Network printer check is missing");
                _logger.LogInformation(
                    "Checking network printer {Printer} for request {RequestId}",
                    checkRequest.PrinterName,
                    checkRequest.RequestId);
                await _printerChecker.CheckAndReportAsync(checkRequest, cancellationToken: cancellationToken);
                return;
            }

            if (document.RootElement.TryGetProperty("payloadType", out var requestedPayloadType)
                && requestedPayloadType.ValueKind == JsonValueKind.String
                && requestedPayloadType.GetString() == "ZPL")
            {
                _readyJobs.RequestRecovery();
                return;
            }

            if (document.RootElement.TryGetProperty("pdfUrl", out var pdfUrl)
                && pdfUrl.ValueKind == JsonValueKind.String)
            {
                _readyJobs.RequestRecovery();
                return;
            }

            // Jobs reaching this point carry their PDF inside the payload, and the whole payload
            // JSON is posted unchanged.
            _logger.LogDebug("Received embedded PDF print job over SSE");
            // A string traceparent in the payload becomes the parent of the delivery trace,
            // linking it to the sender's trace; otherwise the trace has no parent.
            var traceparent = document.RootElement.TryGetProperty("traceparent", out var trace)
                && trace.ValueKind == JsonValueKind.String
                    ? trace.GetString()
                    : null;
            deliveryTrace = _telemetry.StartTrace("bridge.print.embedded_delivery", parentTraceparent: traceparent);
            using var content = new StringContent(
                payloadJson,
                Encoding.UTF8,
                "application/json");
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                _localBaseUrl + "/api/print-jobs");
            request.Content = content;
            request.Headers.TryAddWithoutValidation("traceparent", deliveryTrace.Traceparent);
            request.Headers.Add(LocalApiBoundary.MutationHeader, "1");
            // Tells the local API which agent forwarded the job.
            request.Headers.Add("X-NorveRio-Print-Agent", ownPrintAgentId);
            using var response = await LocalHttpClient.SendAsync(
                request,
                cancellationToken);
            // The numeric status is recorded for both success and failure, for example "503".
            deliveryTrace.SetAttribute("http_status", ((int)response.StatusCode).ToString());
            if (!response.IsSuccessStatusCode)
            {
                deliveryTrace.Fail("local_rejected");
                _logger.LogWarning(
                    "Local print-jobs POST failed: {Status}",
                    response.StatusCode);

                // A 503 from the local API is only logged and the job is not reported as failed;
                // other rejections report Failed when a string jobId is present.
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                    return;

                if (document.RootElement.TryGetProperty("jobId", out var jobIdElement)
                    && jobIdElement.GetString() is { } failedJobId)
                {
                    await _statusReporter.ReportAsync(
                        failedJobId,
                        PrintJobStatus.Failed,
                        "Local bridge rejected the embedded job: " + response.StatusCode,
                        deliveryTrace);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            deliveryTrace?.Cancel();
        }
        catch (Exception ex)
        {
            deliveryTrace?.Fail(ex);
            _logger.LogError(ex, "Failed to forward print job to local NorveRio On-prem Bridge API");
        }
        finally
        {
            deliveryTrace?.Dispose();
        }
    }

    /// <summary>
    /// Returns true only for a string targetPrintAgentId. Malformed JSON, a missing property, JSON
    /// null or a non-string value all return false with a null output. For example,
    /// {"targetPrintAgentId":5} gives false.
    /// </summary>
    private static bool TryGetTargetPrintAgentId(string payloadJson, out string? targetPrintAgentId)
    {
        targetPrintAgentId = null;
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            if (!document.RootElement.TryGetProperty("targetPrintAgentId", out var target)
                || target.ValueKind != JsonValueKind.String) return false;
            targetPrintAgentId = target.GetString();
            return targetPrintAgentId is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
