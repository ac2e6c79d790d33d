/*
 * Wraps the winspool.drv functions the bridge needs: listing printer names, reading a printer's
 * status and job count along with a job found by document name, submitting raw bytes as a one-page
 * document, and waiting for printer change notifications. Variable-size results go through
 * WithBuffer, which repeats a call with a larger buffer until the data fits. Each printer handle
 * is wrapped in PrinterHandle, so using blocks close it. Failures become a Win32Exception built
 * from the last P/Invoke error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ZenroRex.Services;

/// <summary>The Windows print spooler (winspool.drv) as the bridge uses it.</summary>
internal static class WindowsSpooler
{
    private const int ErrorInsufficientBuffer = 122;
    private const uint PrinterEnumLocal = 0x2;
    private const uint PrinterEnumConnections = 0x4;
    private const uint PrinterChangePrinter = 0xFF;
    private const uint WaitObject0 = 0;
    private const uint WaitTimeout = 0x102;

    /// <summary>A printer's queue state and, when asked, the job that carries the document.</summary>
    internal sealed record PrinterSnapshot(uint Status, int QueuedJobs, uint? JobId, uint? JobStatus);

    /// <summary>
    /// Lists level-4 entries for both local and connected printers, reading each struct at its
    /// offset in the returned array. Null or empty names are dropped.
    /// </summary>
    internal static List<string> EnumeratePrinterNames()
        => WithBuffer(
            (IntPtr buffer, uint size, out uint needed, out uint count) =>
                EnumPrintersW(PrinterEnumLocal | PrinterEnumConnections, null, 4, buffer, size, out needed, out count),
            (buffer, count) => Enumerable.Range(0, (int)count)
                .Select(index => Marshal.PtrToStructure<PrinterInfo4>(buffer + index * Marshal.SizeOf<PrinterInfo4>()))
                .Select(info => Marshal.PtrToStringUni(info.PrinterName) ?? "")
                .Where(name => name.Length > 0)
                .ToList());

    /// <summary>
    /// Reads level-2 printer info for its status and job count. When jobs are requested, it also
    /// enumerates level-1 jobs and picks the first one whose document name matches exactly.
    /// </summary>
    internal static PrinterSnapshot ReadSnapshot(string printerName, string documentName, bool includeJobs)
    {
        using var printer = Open(printerName);
        var info = WithBuffer(
            (IntPtr buffer, uint size, out uint needed, out uint count) =>
            {
                // GetPrinterW returns no count, so it is set to 1 to satisfy the shared delegate.
                count = 1;
                return GetPrinterW(printer.Handle, 2, buffer, size, out needed);
            },
            (buffer, _) => Marshal.PtrToStructure<PrinterInfo2>(buffer));
        if (!includeJobs) return new PrinterSnapshot(info.Status, (int)info.Jobs, null, null);
        var job = WithBuffer(
            (IntPtr buffer, uint size, out uint needed, out uint count) =>
                EnumJobsW(printer.Handle, 0, Math.Max(info.Jobs, 1), 1, buffer, size, out needed, out count),
            (buffer, count) => Enumerable.Range(0, (int)count)
                .Select(index => Marshal.PtrToStructure<JobInfo1>(buffer + index * Marshal.SizeOf<JobInfo1>()))
                .Cast<JobInfo1?>()
                .FirstOrDefault(candidate => Marshal.PtrToStringUni(candidate!.Value.Document) == documentName));
        return new PrinterSnapshot(info.Status, (int)info.Jobs, job?.JobId, job?.Status);
    }

    /// <summary>Submits bytes the printer understands as they are (a RAW document); returns the job id.</summary>
    internal static uint WriteRaw(string printerName, string documentName, byte[] data)
    {
        using var printer = Open(printerName);
        var document = new DocInfo1 { DocumentName = documentName, Datatype = "RAW" };
        // StartDocPrinterW returns the new job id, or 0 on failure.
        var job = StartDocPrinterW(printer.Handle, 1, ref document);
        if (job == 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
        try
        {
            // The single page must start, accept every byte, and end. A short write counts as a
            // failure, just like a false return.
            if (!StartPagePrinter(printer.Handle) ||
                !WritePrinter(printer.Handle, data, (uint)data.Length, out var written) ||
                written != data.Length ||
                !EndPagePrinter(printer.Handle))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
        catch
        {
            // The document is ended so that no open job is left behind, and its result is ignored
            // so the original exception propagates.
            EndDocPrinter(printer.Handle);
            throw;
        }
        if (!EndDocPrinter(printer.Handle)) throw new Win32Exception(Marshal.GetLastPInvokeError());
        return job;
    }

    /// <summary>Calls back each time Windows' list of printers changes, until cancelled.</summary>
    internal static void WatchPrinterChanges(Action changed, CancellationToken cancellationToken)
    {
        // Opening with a null name opens the local print server, so changes to any of its printers
        // are signalled.
        using var server = Open(null);
        var notification = FindFirstPrinterChangeNotification(server.Handle, PrinterChangePrinter, 0, IntPtr.Zero);
        // A return of -1 is INVALID_HANDLE_VALUE, meaning the notification could not be created.
        if (notification == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastPInvokeError());
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The one-second timeout bounds how long cancellation can go unnoticed.
                var result = WaitForSingleObject(notification, 1000);
                if (result == WaitTimeout) continue;
                // FindNextPrinterChangeNotification resets the signalled handle, so the next wait
                // blocks until a new change. Any other wait result is treated as an error.
                if (result != WaitObject0 ||
                    !FindNextPrinterChangeNotification(notification, out _, IntPtr.Zero, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
                changed();
            }
        }
        finally
        {
            FindClosePrinterChangeNotification(notification);
        }
    }

    internal static PrinterHandle Open(string? printerName)
        => OpenPrinterW(printerName, out var handle, IntPtr.Zero)
            ? new PrinterHandle(handle)
            : throw new Win32Exception(Marshal.GetLastPInvokeError());

    /// <summary>
    /// Closes the handle on dispose and ignores the result of ClosePrinter.
    /// </summary>
    internal sealed class PrinterHandle(IntPtr handle) : IDisposable
    {
        public IntPtr Handle { get; } = handle;

        public void Dispose() => ClosePrinter(Handle);
    }

    /// <summary>
    /// The shape shared by the sized spooler calls: a buffer and its size go in, and the needed
    /// size and the entry count come out.
    /// </summary>
    private delegate bool SizedCall(IntPtr buffer, uint size, out uint needed, out uint count);

    /// <summary>Asks for the size, then calls again with a buffer of that size.</summary>
    private static T WithBuffer<T>(SizedCall call, Func<IntPtr, uint, T> read)
    {
        var size = 0u;
        while (true)
        {
            var buffer = size == 0 ? IntPtr.Zero : Marshal.AllocHGlobal((int)size);
            try
            {
                if (call(buffer, size, out var needed, out var count)) return read(buffer, count);
                var error = Marshal.GetLastPInvokeError();
                if (error != ErrorInsufficientBuffer || needed <= size) throw new Win32Exception(error);
                size = needed;
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>
    /// These layouts mirror the Win32 structures field by field, so their order and types must not
    /// change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo4
    {
        public IntPtr PrinterName;
        public IntPtr ServerName;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo2
    {
        public IntPtr ServerName, PrinterName, ShareName, PortName, DriverName, Comment, Location, DevMode,
            SeparatorFile, PrintProcessor, Datatype, Parameters, SecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePagesPerMinute;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct JobInfo1
    {
        public uint JobId;
        public IntPtr PrinterName, MachineName, UserName, Document, Datatype, StatusText;
        public uint Status, Priority, Position, TotalPages, PagesPrinted;
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    /// <summary>
    /// The strings are marshalled as Unicode pointers, and OutputFile is left null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocumentName;
        public string? OutputFile;
        public string Datatype;
    }

    /// <summary>
    /// SetLastError is set on these imports so that Marshal.GetLastPInvokeError returns the error
    /// of the failing call.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrintersW(uint flags, string? name, uint level, IntPtr buffer, uint size, out uint needed, out uint returned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string? printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinterW(IntPtr printer, uint level, IntPtr buffer, uint size, out uint needed);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumJobsW(IntPtr printer, uint firstJob, uint jobs, uint level, IntPtr buffer, uint size, out uint needed, out uint returned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint StartDocPrinterW(IntPtr printer, uint level, ref DocInfo1 document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] data, uint size, out uint written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern IntPtr FindFirstPrinterChangeNotification(IntPtr printer, uint filter, uint options, IntPtr notifyOptions);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool FindNextPrinterChangeNotification(IntPtr change, out uint changed, IntPtr options, IntPtr info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool FindClosePrinterChangeNotification(IntPtr change);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
}
