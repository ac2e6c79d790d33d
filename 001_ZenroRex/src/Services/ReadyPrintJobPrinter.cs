/*
 * A background loop that lists the jobs the server marks ready for this print agent, then claims
 * and prints each one that the store does not already hold. A round runs every five minutes, or
 * sooner when RequestRecovery is called. PDF jobs are downloaded before they expire and handed to
 * the executor. ZPL labels are sent over TCP or as a RAW spool document, and their outcome is
 * recorded and reported here. Each claimed job is bracketed by TryBeginPrintJob and
 * CompletePrintJob on the update service, so an update waits for printing to finish and printing
 * is refused while an update is pending.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenroRex.Models;

namespace ZenroRex.Services;

/// <summary>
/// Prints the jobs NorveRio holds for this print agent: PDFs by URL, printed like local jobs, and
/// ZPL labels, sent to the network printer the claim names or as a RAW document to a Windows queue.
/// </summary>
public sealed class ReadyPrintJobPrinter(
    IConfiguration config,
    HttpClient http,
    PrintAgentAuthService auth,
    UpdateService updates,
    PrintJobStore store,
    PrintJobExecutor executor,
    PrintJobStatusReporter reporter,
    ClientTelemetryQueue telemetry,
    ILogger<ReadyPrintJobPrinter> logger) : BackgroundService
{
    /// <summary>
    /// After a failed round, this delay replaces the five-minute interval for the next wait only,
    /// because the loop resets the delay before each round.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ReconcileInterval = TimeSpan.FromMinutes(5);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The maximum count of 1 collapses several recovery requests into a single early wake-up.
    /// </summary>
    private readonly SemaphoreSlim _recoveryRequested = new(0, 1);

    public void RequestRecovery()
    {
        // A Release on a semaphore that is already signalled throws SemaphoreFullException, which
        // is ignored because a wake-up is already pending.
        try { _recoveryRequested.Release(); } catch (SemaphoreFullException) { }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // No job is claimed until the update service has finished its startup version check.
            await updates.WaitForStartupCheckAsync(stoppingToken);
            var baseUrl = config["NorverioBaseUrl"]?.TrimEnd('/')
                ?? throw new InvalidOperationException("NorverioBaseUrl is not configured.");
            var delay = ReconcileInterval;
            while (!stoppingToken.IsCancellationRequested)
            {
                // The wait returns either when the delay times out or when recovery is requested,
                // and a round runs in both cases.
                await _recoveryRequested.WaitAsync(delay, stoppingToken);
                delay = ReconcileInterval;
                // While the cloud is blocked, or no valid token exists, the round is skipped and
                // the loop waits out the full interval again.
                if (!updates.CanUseCloud || auth.GetValidAccessToken() is not { } session) continue;
                try
                {
                    await ReconcileAsync(baseUrl, session, stoppingToken);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    // The filter lets cancellation during shutdown reach the outer catch, so only
                    // real failures are logged here and switch the loop to the 30-second retry.
                    logger.LogWarning(exception, "Ready print job reconciliation failed; retrying in {RetryDelay}", RetryDelay);
                    delay = RetryDelay;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// Runs one pass over the ready list. Any exception it throws ends the pass; the jobs that
    /// remain are picked up in the next round.
    /// </summary>
    private async Task ReconcileAsync(string baseUrl,
        (string AccessToken, string TenantId, string PrintAgentId) session, CancellationToken cancellationToken)
    {
        using var listRequest = Authorized(HttpMethod.Get,
            $"{baseUrl}/tenants/{session.TenantId}/print_agents/{session.PrintAgentId}/print_jobs/ready", session.AccessToken);
        using var listResponse = await http.SendAsync(listRequest, cancellationToken);
        listResponse.EnsureSuccessStatusCode();
        // A null body counts as an empty list, and entries that are not JSON objects are skipped
        // by OfType.
        var ready = await listResponse.Content.ReadFromJsonAsync<JsonArray>(cancellationToken) ?? [];
        foreach (var item in ready.OfType<JsonObject>())
        {
            var zpl = (string?)item["payloadType"] == "ZPL";
            var jobId = (string?)item["jobId"] ?? throw new InvalidDataException("A ready job has no jobId.");
            // Jobs the store already knows are skipped before claiming, so a job finished before a
            // restart is not claimed again.
            if (store.GetDuplicate(jobId) is not null) continue;
            // When the update service refuses, the whole pass is aborted, not just this job, and
            // the loop retries after the retry delay.
            if (!updates.TryBeginPrintJob())
                throw new InvalidOperationException("The bridge is busy printing or updating.");
            try
            {
                using var claimRequest = Authorized(HttpMethod.Post,
                    $"{baseUrl}/tenants/{session.TenantId}/print_jobs/{Uri.EscapeDataString(jobId)}/claim", session.AccessToken);
                using var claim = await http.SendAsync(claimRequest, cancellationToken);
                // Conflict or Gone means the job can no longer be claimed by this agent. The
                // continue still runs the finally block, so the print slot is released.
                if (claim.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.Gone)
                {
                    logger.LogInformation("Ready print job {JobId} was not claimed: {Status}", jobId, claim.StatusCode);
                    continue;
                }
                claim.EnsureSuccessStatusCode();
                // For ZPL, the claim response carries the label and its target. For PDF, the
                // ready-list entry itself carries the URL and the print settings.
                if (zpl)
                    await PrintZplAsync(item.Deserialize<ZplPrintNotification>(JsonOptions)!,
                        await claim.Content.ReadFromJsonAsync<ZplClaim>(JsonOptions, cancellationToken)
                            ?? throw new InvalidDataException("The ZPL claim is empty."),
                        cancellationToken);
                else
                    await PrintPdfAsync(item.Deserialize<PdfUrlPrintPayload>(JsonOptions)!, cancellationToken);
            }
            finally
            {
                // This runs on every path, including continue and exceptions, so each successful
                // TryBeginPrintJob is balanced.
                updates.CompletePrintJob();
            }
        }
    }

    /// <summary>Fetches the PDF before its deadline and prints it as a local job would be.</summary>
    private async Task PrintPdfAsync(PdfUrlPrintPayload payload, CancellationToken cancellationToken)
    {
        // When the store already has an entry for this server job id, nothing is printed and
        // nothing is reported again.
        var job = NewJob(payload.JobId, payload.Printer, payload.ExpiresAt, "pdf", out var added);
        if (!added) return;
        logger.LogInformation("Printing ready PDF job {JobId} on {Printer}", payload.JobId, payload.Printer);
        using var trace = telemetry.StartTrace("bridge.print.url_delivery",
            new Dictionary<string, string> { ["job_id"] = payload.JobId }, parentTraceparent: payload.Traceparent);
        byte[] pdf;
        try
        {
            // An expired job is failed without a download, through the catch below.
            if (payload.ExpiresAt <= DateTimeOffset.UtcNow)
                throw new TimeoutException("The print job expired before its PDF was fetched.");
            // The linked token ends the download at the job's expiry, or when the service stops.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(payload.ExpiresAt - DateTimeOffset.UtcNow);
            using var response = await http.GetAsync(payload.PdfUrl, deadline.Token);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"The PDF could not be fetched ({(int)response.StatusCode}).", null, response.StatusCode);
            pdf = await response.Content.ReadAsByteArrayAsync(deadline.Token);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            trace.Fail(exception);
            Finish(job, payload.JobId, PrintError.Describe("PDF download failed", exception), trace.Traceparent);
            return;
        }
        trace.SetAttribute("pdf_bytes", pdf.Length.ToString());
        // From here the executor owns the job's status, so Finish is not called on this path.
        await executor.RunAsync(job, pdf,
            new PrintSettings(payload.Copies, payload.ColorMode, payload.Duplex, payload.Orientation, payload.PaperSize),
            payload.JobId, trace.Traceparent, cancellationToken);
    }

    /// <summary>Sends the label as the claim says: to its network printer, else to the Windows queue.</summary>
    private async Task PrintZplAsync(ZplPrintNotification notice, ZplClaim claim, CancellationToken cancellationToken)
    {
        var job = NewJob(notice.JobId, notice.Printer, notice.ExpiresAt, "zpl", out var added);
        if (!added) return;
        using var trace = telemetry.StartTrace("bridge.print.zpl", new Dictionary<string, string>
        {
            ["job_id"] = notice.JobId,
            ["target"] = claim.TargetHost is null ? "windows_queue" : "network"
        }, parentTraceparent: notice.Traceparent);
        string? error = null;
        try
        {
            job.HasExecutionOwner = true;
            job.Status = PrintJobStatus.Printing;
            var label = Encoding.UTF8.GetBytes(claim.Zpl);
            if (claim.TargetHost is { } host)
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // A negative time left is clamped to zero, so an expired label cancels at once
                // rather than making CancelAfter throw. For example, an expiry 5 seconds ago gives
                // negative ticks, then 0, and the connect fails and the job is recorded as failed.
                deadline.CancelAfter(TimeSpan.FromTicks(Math.Max(0, (notice.ExpiresAt - DateTimeOffset.UtcNow).Ticks)));
                using var client = new TcpClient();
                // Port 9100 is used when the claim gives a host but no port.
                await client.ConnectAsync(host, claim.TargetPort ?? 9100, deadline.Token);
                await client.GetStream().WriteAsync(label, deadline.Token);
            }
            else
            {
                // Without a target host, the label goes as a RAW document named zpl_ plus the job
                // id to the Windows queue the notice names.
                WindowsSpooler.WriteRaw(notice.Printer, $"zpl_{notice.JobId}", label);
            }
            logger.LogInformation("ZPL job {JobId} sent to {Printer}", notice.JobId, claim.TargetHost ?? notice.Printer);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            trace.Fail(exception);
            error = PrintError.Describe("Label printer submission failed", exception);
        }
        // Finish is reached on both success and failure. Only a shutdown skips it, through the
        // exception filter.
        Finish(job, notice.JobId, error, trace.Traceparent);
    }

    /// <summary>
    /// Builds a job with a fresh Guid and a file name stamped from the current UTC time in the form
    /// job-yyyyMMdd-HHmmss plus the extension. The store either adds it or returns the entry
    /// already held for the server job id, and it reports through added which case applied.
    /// </summary>
    private PrintJob NewJob(string jobId, string printer, DateTimeOffset expiresAt, string extension, out bool added)
    {
        var candidate = new PrintJob
        {
            Id = Guid.NewGuid(),
            PrinterName = printer,
            FileName = $"job-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.{extension}",
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = expiresAt
        };
        // When the store refuses, the exception ends the current pass, and the finally in
        // ReconcileAsync still releases the print slot.
        if (!store.TryAddOrGet(candidate, jobId, out var job, out added))
            throw new InvalidOperationException("The bridge has reached its job limit.");
        return job;
    }

    /// <summary>Records the outcome of a job the executor did not run, and reports it.</summary>
    private void Finish(PrintJob job, string jobId, string? error, string traceparent)
    {
        // A null error means success; any error text marks the job failed.
        job.Status = error is null ? PrintJobStatus.Completed : PrintJobStatus.Failed;
        job.Error = error;
        job.CompletedAt = DateTimeOffset.UtcNow;
        // The outcome is saved before the status report is queued.
        store.SaveCompleted(job, jobId, traceparent);
        reporter.Enqueue(jobId, job.Status, error, job.ExpiresAt, traceparent);
    }

    private static HttpRequestMessage Authorized(HttpMethod method, string url, string accessToken)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }
}
