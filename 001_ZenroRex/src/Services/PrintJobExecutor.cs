/*
 * Runs one print job through PrintJobRunner inside a telemetry trace, then records and reports the
 * outcome. The runner sets the job's final status itself. Any exception that escapes it, including
 * cancellation before it starts, becomes a Failed status here. The job is then saved to the store.
 * When a remote job id is given, a result event is queued, and Completed or Failed jobs are also
 * enqueued for status reporting.
 */
using ZenroRex.Models;

namespace ZenroRex.Services;

public sealed class PrintJobExecutor(PrintJobRunner runner, PrintJobStatusReporter reporter,
    ClientTelemetryQueue telemetry, PrintJobStore store)
{
    public async Task RunAsync(PrintJob job, byte[] pdfBytes, PrintSettings settings, string? norverioJobId,
        string? parentTraceparent, CancellationToken cancellationToken = default)
    {
        job.HasExecutionOwner = true;
        using var trace = telemetry.StartTrace("bridge.print.execute", new Dictionary<string, string>
        {
            ["local_job_id"] = job.Id.ToString(), ["job_id"] = norverioJobId ?? "",
            ["printer"] = job.PrinterName[..Math.Min(job.PrinterName.Length, 500)],
            ["pdf_bytes"] = pdfBytes.Length.ToString()
        }, false, parentTraceparent: parentTraceparent);
        try { cancellationToken.ThrowIfCancellationRequested(); await runner.RunAsync(job, pdfBytes, settings, trace, cancellationToken); }
        catch (Exception ex) { job.Status = PrintJobStatus.Failed; job.Error = PrintError.Describe("Local printer execution failed", ex); job.CompletedAt = DateTimeOffset.UtcNow; trace.Fail(ex); }
        store.SaveCompleted(job, norverioJobId, trace.Traceparent);
        trace.SetAttribute("result", job.Status.ToString()); if (job.Status == PrintJobStatus.Failed) trace.Fail("local_print_failed");
        if (norverioJobId is not null) telemetry.Add(new ClientTelemetryEvent("bridge.print_result", job.Status == PrintJobStatus.Completed ? "INFO" : "ERROR",
            new() { ["job_id"] = norverioJobId, ["local_job_id"] = job.Id.ToString(), ["printer"] = job.PrinterName[..Math.Min(job.PrinterName.Length, 500)],
                ["status"] = job.Status.ToString(), ["error"] = (job.Error ?? "")[..Math.Min(job.Error?.Length ?? 0, 500)] }));
        // Without an expiry, the report deadline falls back to 24 hours after the job was created.
        if (norverioJobId is not null && job.Status is PrintJobStatus.Completed or PrintJobStatus.Failed)
            reporter.Enqueue(norverioJobId, job.Status, job.Error, job.ExpiresAt ?? job.CreatedAt.AddHours(24), trace.Traceparent);
    }

    /// <summary>
    /// Enqueues a report for a job that already has a result, reusing the caller's trace. The id is
    /// assumed to be non-null.
    /// </summary>
    internal Task ReportExistingAsync(PrintJob job, string? norverioJobId, BridgeTrace trace)
    {
        reporter.Enqueue(norverioJobId!, job.Status, job.Error,
            job.ExpiresAt ?? job.CreatedAt.AddHours(24), trace.Traceparent);
        return Task.CompletedTask;
    }
}
