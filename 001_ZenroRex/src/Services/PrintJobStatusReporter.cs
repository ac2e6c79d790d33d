/*
 * Queues final print-job outcomes in memory and in a PrintJobStore, and a background loop sends
 * them one at a time as HTTP PATCH requests to the server at NorverioBaseUrl. Failed sends are
 * retried with growing delays until the server accepts the report, rejects it for good, or the
 * report expires. Enqueue and the loop share the _pending dictionary under _gate, and Enqueue
 * writes to _changed so the loop wakes before its timer runs out. At start-up ExecuteAsync
 * re-queues the reports saved in the store. SendAsync sorts each attempt into done or retry, using
 * IsPermanentRejection to tell a real server rejection from a transient failure.
 */
using System.Net.Http.Json;
using System.Threading.Channels;
using ZenroRex.Models;

namespace ZenroRex.Services;

public sealed class PrintJobStatusReporter : BackgroundService
{
    /// <summary>
    /// Once this many reports are pending, new ones are logged and dropped rather than queued.
    /// </summary>
    private const int MaximumPendingReports = 10_000;
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;
    private readonly IConfiguration _config;
    private readonly PrintAgentAuthService _authService;
    private readonly ClientTelemetryQueue _telemetry;
    private readonly Dictionary<string, PendingReport> _pending = new();
    private readonly PrintJobStore _store;
    private readonly object _gate = new();
    /// <summary>
    /// With capacity one and DropWrite, any number of signals written before the loop reads
    /// collapse into a single wake-up, and TryWrite never blocks the caller.
    /// </summary>
    private readonly Channel<bool> _changed = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.DropWrite
    });
    private readonly ILogger<PrintJobStatusReporter> _logger;

    public PrintJobStatusReporter(
        IConfiguration config,
        PrintAgentAuthService authService,
        ClientTelemetryQueue telemetry,
        ILogger<PrintJobStatusReporter> logger,
        HttpClient http,
        PrintJobStore store)
    {
        _config = config;
        _authService = authService;
        _telemetry = telemetry;
        _logger = logger;
        _http = http;
        _store = store;
    }

    public void Enqueue(
        string norverioJobId,
        PrintJobStatus status,
        string? error,
        DateTimeOffset? expiresAt,
        string? parentTraceparent)
    {
        // Only terminal outcomes are reported; any other status returns without a log.
        if (status is not (PrintJobStatus.Completed or PrintJobStatus.Failed))
            return;

        var now = DateTimeOffset.UtcNow;
        var effectiveExpiry = expiresAt ?? now.AddHours(24);
        lock (_gate)
        {
            // Expired entries are pruned first so they neither count toward the cap nor block a
            // new report for the same job id.
            foreach (var expired in _pending.Where(entry => entry.Value.ExpiresAt <= now).Select(entry => entry.Key).ToArray())
                _pending.Remove(expired);

            // A job id already pending keeps its first outcome; later calls for that job are
            // ignored until it is sent or expires.
            if (effectiveExpiry <= now || _pending.ContainsKey(norverioJobId))
                return;

            if (_pending.Count >= MaximumPendingReports)
            {
                _logger.LogWarning("Print outcome queue is full; could not remember {JobId}", norverioJobId);
                return;
            }

            // NextAttemptAt is set to now, so the entry is due at once, with Attempts at zero.
            // Saving under the same lock keeps the store in step with the dictionary.
            _pending.Add(norverioJobId, new PendingReport(status, error, effectiveExpiry, parentTraceparent, now, 0));
            _store.SavePendingReport(new PendingPrintReport(
                norverioJobId,
                status,
                error,
                effectiveExpiry,
                parentTraceparent));
        }
        // Signalling happens after the lock is released so the woken loop can take _gate straight
        // away.
        _changed.Writer.TryWrite(true);
    }

    /// <summary>
    /// Returns once the outcome is queued, not once the server has received it.
    /// </summary>
    public Task ReportAsync(string norverioJobId, PrintJobStatus status, string? error, BridgeTrace? trace = null)
    {
        Enqueue(norverioJobId, status, error, null, trace?.Traceparent);
        return Task.CompletedTask;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Reloading through Enqueue applies the same expiry, duplicate and cap checks to stored
        // reports.
        foreach (var pending in _store.GetPendingReports())
            Enqueue(pending.JobId, pending.Status, pending.Error, pending.ExpiresAt, pending.ParentTraceparent);

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                KeyValuePair<string, PendingReport>? next;
                TimeSpan delay;
                lock (_gate)
                {
                    var now = DateTimeOffset.UtcNow;
                    foreach (var expired in _pending.Where(entry => entry.Value.ExpiresAt <= now).Select(entry => entry.Key).ToArray())
                        _pending.Remove(expired);

                    var candidate = _pending.OrderBy(entry => entry.Value.NextAttemptAt).FirstOrDefault();
                    // For an empty dictionary the lifted comparison on a null value is false, so
                    // next is null.
                    next = candidate.Value?.NextAttemptAt <= now ? candidate : null;
                    // If the earliest entry is due in 4 seconds, the loop waits 4 seconds unless
                    // signalled sooner; with nothing pending it waits 30 seconds.
                    delay = candidate.Value is null ? TimeSpan.FromSeconds(30) : candidate.Value.NextAttemptAt - now;
                }

                if (next is { } report)
                {
                    var accepted = await SendAsync(report.Key, report.Value, stoppingToken);
                    lock (_gate)
                    {
                        // True also covers permanent rejections, which are removed so they are
                        // never retried.
                        if (accepted)
                        {
                            _pending.Remove(report.Key);
                            _store.RemovePendingReport(report.Key);
                        }
                        else
                        {
                            // The delay is (Attempts + 1) × 3 seconds, capped at 30: 3 s after the
                            // first failure, 6 s after the second, and 30 s from the tenth failure
                            // on.
                            _pending[report.Key] = report.Value with
                            {
                                Attempts = report.Value.Attempts + 1,
                                NextAttemptAt = DateTimeOffset.UtcNow.AddSeconds(Math.Min(30, (report.Value.Attempts + 1) * 3))
                            };
                        }
                    }
                    continue;
                }

                using var wake = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // CancelAfter rejects negative spans, so the wait is floored at 1 ms.
                wake.CancelAfter(delay > TimeSpan.Zero ? delay : TimeSpan.FromMilliseconds(1));
                // A timeout here only ends the wait; the loop then re-checks what is due.
                try { await _changed.Reader.ReadAsync(wake.Token); }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    private async Task<bool> SendAsync(string jobId, PendingReport report, CancellationToken stoppingToken)
    {
        // The attempt attribute is one-based, matching the Attempts value after this try.
        using var trace = _telemetry.StartTrace(
            "bridge.print.report_status",
            new Dictionary<string, string>
            {
                ["job_id"] = jobId,
                ["attempt"] = (report.Attempts + 1).ToString(),
                ["status"] = report.Status.ToString()
            },
            durable: false,
            parentTraceparent: report.ParentTraceparent);
        var baseUrl = _config["NorverioBaseUrl"]?.TrimEnd('/');
        // With no base URL or no valid token, the report stays queued and is retried with backoff;
        // the trace is discarded instead of being recorded as a failure.
        if (baseUrl == null ||
            _authService.GetValidAccessToken() is not (var accessToken, var tenantId, _))
        {
            trace.Discard();
            return false;
        }

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            timeout.CancelAfter(RequestTimeout);
            // The status is sent as the upper-cased enum name, such as "COMPLETED" or "FAILED".
            using var request = new HttpRequestMessage(HttpMethod.Patch, $"{baseUrl}/tenants/{tenantId}/print_jobs/{jobId}/status")
            {
                Content = JsonContent.Create(new { status = report.Status.ToString().ToUpperInvariant(), error_message = report.Error })
            };
            request.Headers.Authorization = new("Bearer", accessToken);
            request.Headers.TryAddWithoutValidation("traceparent", trace.Traceparent);
            using var response = await _http.SendAsync(request, timeout.Token);
            trace.SetAttribute("http_status", ((int)response.StatusCode).ToString());
            if (response.IsSuccessStatusCode)
                return true;

            trace.Fail("http_rejected");
            _logger.LogWarning("Print outcome report for {JobId} failed: {Status}", jobId, response.StatusCode);
            var body = await response.Content.ReadAsStringAsync(timeout.Token);
            // A non-success status is only treated as final when IsPermanentRejection agrees;
            // otherwise the report is retried.
            return IsPermanentRejection(response, body);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown cancellation is rethrown so ExecuteAsync stops.
            trace.Cancel();
            throw;
        }
        catch (Exception ex)
        {
            // Cancellations from the 10-second request timeout arrive here as well, because
            // stoppingToken is not cancelled, so they are retried like network errors.
            trace.Fail(ex);
            _logger.LogWarning(ex, "Print outcome report for {JobId} failed; will retry", jobId);
            return false;
        }
    }

    /// <summary>
    /// Only 4xx responses other than 401, 408 and 429 can be final. For example, 422 with an
    /// application/json body is final, 404 with an empty body is final, and 404 with a text/html
    /// body is retried.
    /// </summary>
    internal static bool IsPermanentRejection(HttpResponseMessage response, string? body)
    {
        var status = (int)response.StatusCode;
        if (status is < 400 or >= 500 ||
            response.StatusCode is
                System.Net.HttpStatusCode.Unauthorized or
                System.Net.HttpStatusCode.RequestTimeout or
                System.Net.HttpStatusCode.TooManyRequests)
        {
            return false;
        }

        // A JSON body (application/json or any +json type) is treated as the API's own answer,
        // while other media types keep the report in the retry loop.
        var mediaType = response.Content.Headers.ContentType?.MediaType;
        return string.IsNullOrWhiteSpace(body) ||
               mediaType != null &&
               (mediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase) ||
                mediaType.EndsWith("+json", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// NextAttemptAt orders the send queue, and Attempts counts failed sends and drives the
    /// backoff.
    /// </summary>
    private sealed record PendingReport(
        PrintJobStatus Status,
        string? Error,
        DateTimeOffset ExpiresAt,
        string? ParentTraceparent,
        DateTimeOffset NextAttemptAt,
        int Attempts);
}
