namespace ZenroRex.Services;

// Placeholder: cloud-held PDF-by-URL and ZPL jobs are not printed yet.
public sealed class ReadyPrintJobPrinter : BackgroundService
{
    public void RequestRecovery() { }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
