/*
 * Lists installed printers and maps printer names to network hosts. GetPrinterNames wraps the
 * spooler enumeration in a trace that records the printer count, any failure, and the process
 * working set before and after. GetPrinterHosts runs a PowerShell script that joins each printer
 * to its port and emits compact JSON. ParsePrinterHosts turns that JSON into a name-to-host
 * dictionary.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace ZenroRex.Services;

public class PrinterCatalog
{
    private readonly ClientTelemetryQueue _telemetry;

    /// <summary>
    /// Emits a JSON array of objects with Name, Host (the port's host address) and Url (the device
    /// URL). The @() wrapper keeps a single printer as an array, and UTF-8 output matches the
    /// reader's encoding.
    /// </summary>
    private const string PrinterAddressScript =
        "[Console]::OutputEncoding=[Text.Encoding]::UTF8;$ports=@{};Get-PrinterPort|%{$ports[$_.Name]=$_};ConvertTo-Json -Compress -InputObject @(Get-Printer|%{$p=$ports[$_.PortName];[pscustomobject]@{Name=$_.Name;Host=$p.PrinterHostAddress;Url=$p.DeviceURL}})";

    public PrinterCatalog(ClientTelemetryQueue telemetry) => _telemetry = telemetry;

    public List<string> GetPrinterNames(string source = "unknown", string? parentTraceparent = null)
    {
        using var trace = _telemetry.StartTrace(
            "bridge.printers.enumerate",
            new Dictionary<string, string> { ["source"] = source },
            true,
            parentTraceparent: parentTraceparent);
        var before = WorkingSetBytes();
        if (before is not null) trace.SetAttribute("working_set_before_bytes", before.Value.ToString());
        try
        {
            var printers = EnumeratePrinterNames();
            trace.SetAttribute("printer_count", printers.Count.ToString());
            return printers;
        }
        catch (Exception ex)
        {
            trace.Fail(ex);
            throw;
        }
        finally
        {
            // Runs on success and on failure. The delta is recorded only when both readings
            // succeeded.
            var after = WorkingSetBytes();
            if (after is not null) trace.SetAttribute("working_set_after_bytes", after.Value.ToString());
            if (before is not null && after is not null) trace.SetAttribute("working_set_delta_bytes", (after.Value - before.Value).ToString());
        }
    }

    internal static List<string> EnumeratePrinterNames() => WindowsSpooler.EnumeratePrinterNames();

    public IReadOnlyDictionary<string, string> GetPrinterHosts()
    {
        using var process = Process.Start(new ProcessStartInfo("powershell.exe")
        {
            ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", PrinterAddressScript },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("Could not start PowerShell.");
        // Both streams are drained asynchronously before waiting, so a full stderr pipe cannot
        // stall the script.
        var output = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        // After 30 seconds the whole process tree is killed and a timeout is thrown.
        if (!process.WaitForExit(30000))
        {
            process.Kill(true);
            throw new TimeoutException("Reading printer addresses timed out.");
        }
        return ParsePrinterHosts(output.GetAwaiter().GetResult());
    }

    internal static IReadOnlyDictionary<string, string> ParsePrinterHosts(string json)
    {
        var hosts = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty output yields an empty map, while a JSON root that is not an array would throw.
        if (string.IsNullOrWhiteSpace(json)) return hosts;
        using var document = JsonDocument.Parse(json);
        foreach (var printer in document.RootElement.EnumerateArray())
        {
            var name = printer.TryGetProperty("Name", out var nameElement) ? nameElement.GetString() : null;
            var host = printer.TryGetProperty("Host", out var hostElement) && hostElement.ValueKind == JsonValueKind.String
                ? hostElement.GetString()
                : null;
            // A missing Host falls back to the host part of an absolute device URL.
            if (string.IsNullOrWhiteSpace(host) && printer.TryGetProperty("Url", out var urlElement) &&
                urlElement.ValueKind == JsonValueKind.String &&
                Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var url))
                host = url.Host;
            // Entries without a name or host are dropped. Brackets that Uri.Host keeps around IPv6
            // literals are trimmed, and a repeated name keeps its last host.
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(host))
                hosts[name] = host.Trim('[', ']');
        }
        return hosts;
    }

    [SupportedOSPlatform("windows")]
    private static long? WorkingSetBytes()
    {
        // Returns null when the process info can't be read, so those trace attributes are simply
        // omitted.
        try { using var process = Process.GetCurrentProcess(); return process.WorkingSet64; }
        catch { return null; }
    }
}
