/*
 * Prints a PDF by handing it to a supervised native worker process and turning the worker's
 * progress messages into trace phases and job status. A render message opens a render phase. A
 * spooler message closes that phase, opens a spooler phase, switches the failure label to printer
 * submission and sets the job to Printing. A normal return marks the job Completed. Any exception
 * marks it Failed, labelled with the last stage reached, and the open phase is failed and
 * disposed.
 */
using System.Runtime.Versioning;
using ZenroRex.Models;
using Microsoft.Extensions.Logging;

namespace ZenroRex.Services;

public class PrintJobRunner
{
    public PrintJobRunner(ILogger<PrintJobRunner> logger) => _logger = logger;

    private readonly ILogger<PrintJobRunner> _logger;

    public async Task RunAsync(PrintJob job, byte[] pdfBytes, PrintSettings? settings = null,
        BridgeTrace? trace = null, CancellationToken cancellationToken = default)
    {
        BridgeTrace.Phase? phase = null;
        var stage = "PDF rendering failed";
        try
        {
            // A job already past its deadline fails before any worker starts. A null ExpiresAt
            // compares false, so such a job proceeds.
            if (job.ExpiresAt <= DateTimeOffset.UtcNow)
                throw new InvalidOperationException("Print deadline passed before rendering; nothing was submitted.");
            cancellationToken.ThrowIfCancellationRequested();
            await NativePrintWorker.SuperviseAsync(NativePrintWorker.CreateStartInfo(),
                new NativePrintWorker.Request(job.PrinterName, $"printjob_{job.Id}", settings,
                    job.ExpiresAt, pdfBytes.Length),
                pdfBytes, message =>
                {
                    if (message.Kind == "render") phase = trace?.Begin("bridge.print.render");
                    if (message.Kind == "spooler")
                    {
                        // Closes the render phase first, so that at most one phase is open when
                        // the spooler phase replaces it.
                        phase?.Dispose();
                        phase = trace?.Begin("bridge.print.windows_spooler");
                        stage = "Printer submission failed";
                        job.Status = PrintJobStatus.Printing;
                    }
                    if (message.Attributes is not null)
                        foreach (var (key, value) in message.Attributes) phase?.SetAttribute(key, value);
                }, cancellationToken);

            job.Status = PrintJobStatus.Completed;
            job.CompletedAt = DateTimeOffset.UtcNow;
            _logger.LogInformation("Windows spooler accepted print job {JobId} for printer {Printer}",
                job.Id, job.PrinterName);
        }
        catch (Exception ex)
        {
            phase?.Fail(ex);
            _logger.LogError(ex, "Print job {JobId} failed: {Stage}", job.Id, stage);
            job.Status = PrintJobStatus.Failed;
            job.Error = PrintError.Describe(stage, ex);
            job.CompletedAt = DateTimeOffset.UtcNow;
        }
        finally
        {
            phase?.Dispose();
        }
    }

    /// <summary>
    /// Windows-only pass-through to WindowsSpooler for reading a printer snapshot.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static WindowsSpooler.PrinterSnapshot ReadSpoolerSnapshot(string printerName,
        string documentName, bool includeJobs) =>
        WindowsSpooler.ReadSnapshot(printerName, documentName, includeJobs);
}
