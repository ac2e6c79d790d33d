namespace ZenroRex.Services;

// Placeholder: the spooler's printer-change notification is not watched yet.
public sealed class WindowsPrinterChangeWatcher(PrintAgentAuthService auth) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
