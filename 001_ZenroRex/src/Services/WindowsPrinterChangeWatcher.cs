/*
 * Runs the spooler's printer-change wait loop on a dedicated long-running thread and asks the auth
 * service for a printer refresh on each change. When watching fails, the failure is logged and the
 * service ends.
 */
namespace ZenroRex.Services;

/// <summary>Asks for a printer sync when Windows' list of printers changes.</summary>
public sealed class WindowsPrinterChangeWatcher(PrintAgentAuthService auth, ILogger<WindowsPrinterChangeWatcher> logger)
    : BackgroundService
{
    /// <summary>
    /// LongRunning keeps the blocking wait loop off the thread pool, and the callback runs on that
    /// same thread.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Factory.StartNew(() =>
    {
        try
        {
            WindowsSpooler.WatchPrinterChanges(auth.RequestPrinterRefresh, stoppingToken);
        }
        catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
        {
            logger.LogWarning(exception, "Watching Windows printer changes failed; printers are still synchronized periodically");
        }
    }, stoppingToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
}
