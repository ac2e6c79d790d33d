namespace ZenroRex.Services;

// Placeholder: the winspool.drv calls are not written yet.
internal static class WindowsSpooler
{
    internal sealed record PrinterSnapshot;

    internal static List<string> EnumeratePrinterNames() => throw new NotImplementedException();

    internal static PrinterSnapshot ReadSnapshot(string printerName, string documentName, bool includeJobs)
        => throw new NotImplementedException();
}
