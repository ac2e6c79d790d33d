/*
 * Runs accepted print jobs one at a time in a background loop. TryEnqueue adds a job only while
 * the worker is accepting and the channel's single slot is free. ExecuteAsync reads each job and
 * runs it through the executor under a token linked to host shutdown, the worker's own
 * cancellation source and the job's cloud session token, then tells the update service the job is
 * done. StopAsync and Dispose share the lock to stop intake and complete the channel. StopAsync
 * then gives queued work a grace period to drain before it cancels running jobs and waits for the
 * loop to end.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace ZenroRex.Services;

/// <summary>Executes jobs that NorveRio has accepted.</summary>
public sealed class AcceptedPrintJobWorker : BackgroundService
{
    /// <summary>
    /// How long StopAsync lets the loop finish queued work on its own before it cancels running
    /// jobs.
    /// </summary>
    private static readonly TimeSpan ShutdownGrace = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Upper bound on how long base.StopAsync waits for the loop after cancellation, applied on top
    /// of the host's own token.
    /// </summary>
    private static readonly TimeSpan CancellationWait = TimeSpan.FromSeconds(15);

    private readonly PrintJobExecutor _executor;
    private readonly UpdateService _updates;
    private readonly ILogger<AcceptedPrintJobWorker> _logger;
    /// <summary>
    /// Capacity one with Wait mode makes TryWrite fail while a job is already buffered, so at most
    /// one job waits behind the one that is running.
    /// </summary>
    private readonly Channel<AcceptedJob> _jobs;
    /// <summary>
    /// Guards _accepting together with completing the writer, so no write can land after shutdown
    /// has started.
    /// </summary>
    private readonly object _gate = new();
    private readonly CancellationTokenSource _jobCancellation = new();
    /// <summary>
    /// Completed when the read loop exits; continuations run asynchronously so StopAsync does not
    /// resume inline on the loop's thread.
    /// </summary>
    private readonly TaskCompletionSource _drained =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _accepting = true;
    private int _disposed;

    public AcceptedPrintJobWorker(PrintJobExecutor executor, UpdateService updates,
        ILogger<AcceptedPrintJobWorker> logger)
    {
        _executor = executor;
        _updates = updates;
        _logger = logger;
        _jobs = Channel.CreateBounded<AcceptedJob>(
            new BoundedChannelOptions(1)
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait,
            });
    }
    /// <summary>
    /// Returns false instead of blocking when intake has stopped or the slot is taken; on true the
    /// job is flagged as owned by this worker.
    /// </summary>
    public bool TryEnqueue(Models.PrintJob job, byte[] pdf, Models.PrintSettings? settings,
        string? norverioJobId, string? traceparent,
        CancellationToken cloudSessionToken = default)
    {
        lock (_gate)
        {
            if (!_accepting) { return false; }
            if (!_jobs.Writer.TryWrite(new(job, pdf, settings, norverioJobId, traceparent,
                cloudSessionToken)))
            { return false; }
            job.HasExecutionOwner = true;
            return true;
        }
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using CancellationTokenSource cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(
                stoppingToken, _jobCancellation.Token);
        try
        {
            // ReadAllAsync gets no token, so the loop ends only after the writer is completed and
            // any buffered job has been read.
            await foreach (AcceptedJob accepted in
                _jobs.Reader.ReadAllAsync())
            {
                // A failing job is logged and not rethrown so later jobs still run, and the
                // finally calls CompletePrintJob after every job, whether it succeeded or not.
                try
                {
                    using CancellationTokenSource execution =
                        CancellationTokenSource.CreateLinkedTokenSource(
                            cancellation.Token, accepted.CloudSessionToken);
                    await _executor.RunAsync(accepted.Job, accepted.Pdf,
                        accepted.Settings, accepted.NorverioJobId,
                        accepted.Traceparent, execution.Token);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception,
                        "Accepted print job {JobId} failed unexpectedly",
                        accepted.Job.Id);
                }
                finally { _updates.CompletePrintJob(); }
            }
        }
        finally { _drained.TrySetResult(); }
    }
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Inside the lock, so a concurrent TryEnqueue either finished its write earlier or
            // sees _accepting as false.
            _accepting = false;
            _jobs.Writer.TryComplete();
        }
        try
        {
            // Timeout and host cancellation are both swallowed, and the finally cancels running
            // jobs in every case, including a clean drain.
            await _drained.Task.WaitAsync(ShutdownGrace, cancellationToken);
        }
        catch (TimeoutException) { }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        finally { _jobCancellation.Cancel(); }

        using CancellationTokenSource stop =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Example: with a host token that allows 30 s, base.StopAsync stops waiting after 15 s.
        stop.CancelAfter(CancellationWait);
        await base.StopAsync(stop.Token);
    }
    public override void Dispose()
    {
        // Makes repeated Dispose calls return at once after the first.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; }
        lock (_gate)
        {
            _accepting = false;
            _jobs.Writer.TryComplete();
        }
        // Running jobs are cancelled before the base class disposes, and the source itself is
        // disposed last.
        _jobCancellation.Cancel();
        base.Dispose();
        _jobCancellation.Dispose();
    }

    /// <summary>
    /// Carries the enqueue arguments from TryEnqueue into the loop unchanged.
    /// </summary>
    private sealed record AcceptedJob(
        Models.PrintJob Job,
        byte[] Pdf,
        Models.PrintSettings? Settings,
        string? NorverioJobId,
        string? Traceparent,
        CancellationToken CloudSessionToken);
}
