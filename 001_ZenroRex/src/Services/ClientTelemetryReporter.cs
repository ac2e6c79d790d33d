/*
 * Part of a hosted background service for client telemetry. It holds the telemetry queue, the
 * installer log source, the auth service and its own HttpClient aimed at the configured base URL.
 * It also supplies two static helpers: one stamps process resource counters onto a heartbeat
 * trace, and one waits on the telemetry channel with a timeout. The constructor fails fast when
 * NorverioBaseUrl is absent, and the HttpClient it creates is released in Dispose.
 */
namespace ZenroRex.Services;

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Channels;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public sealed partial class ClientTelemetryReporter: BackgroundService {
    private readonly ClientTelemetryQueue queue;

    private readonly InstallerLogTelemetry installerLogs;

    private readonly PrintAgentAuthService auth;

    private readonly ILogger<ClientTelemetryReporter> logger;

    private readonly HttpClient _http;

    private readonly string _baseUrl;

    public ClientTelemetryReporter(ClientTelemetryQueue queue, InstallerLogTelemetry installerLogs, PrintAgentAuthService auth, Microsoft.Extensions.Configuration.IConfiguration config, ILogger<ClientTelemetryReporter> logger) {
        this.queue = queue;
        this.installerLogs = installerLogs;
        this.auth = auth;
        this.logger = logger;
        // The five-second timeout bounds every request this client sends.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // Trailing slashes are trimmed so paths can be appended with their own leading slash, and
        // a missing setting stops construction.
        _baseUrl = config["NorverioBaseUrl"]?.TrimEnd('/') ?? throw new InvalidOperationException("NorverioBaseUrl is not configured.");
    }

    /// <summary>
    /// GetGuiResources returns 0 both on failure and for a genuine zero count, so the last Win32
    /// error decides which one it is.
    /// </summary>
    private static uint ReadGuiResources(IntPtr process, uint kind) {
        var count = GetGuiResources(process, kind);
        // This must be read straight after the native call, which is why the import sets
        // SetLastError = true.
        var error = Marshal.GetLastWin32Error();
        if (count == 0 && error != 0) throw new Win32Exception(error, "Could not read GUI resource counts.");
        return count;
    }

    /// <summary>
    /// Each counter is read on its own, so one that throws only logs a warning and drops that
    /// attribute while the rest are still set.
    /// </summary>
    internal static void AddResourceAttributes(BridgeTrace heartbeat, ILogger logger) {
        using var process = Process.GetCurrentProcess();
        void Set(string name, Func<long> read) {
            try {
                heartbeat.SetAttribute(name, read().ToString(CultureInfo.InvariantCulture));
            } catch (Exception error) {
                logger.LogWarning(error, "Could not read bridge resource counter {Counter}", name);
            }
        }
        Set("managed_heap_bytes", () => GC.GetTotalMemory(false));
        Set("gc_gen2_collections", () => GC.CollectionCount(2));
        Set("private_bytes", () => process.PrivateMemorySize64);
        Set("working_set_bytes", () => process.WorkingSet64);
        Set("handle_count", () => process.HandleCount);
        Set("thread_count", () => process.Threads.Count);
        // Converts ticks to milliseconds with integer division; 25,000,000 ticks gives 2500.
        Set("cpu_total_ms", () => process.TotalProcessorTime.Ticks / TimeSpan.TicksPerMillisecond);
        // Kind 0 counts GDI objects and kind 1 counts USER objects, and both exist only on
        // Windows.
        if (OperatingSystem.IsWindows()) {
            Set("gdi_objects", () => ReadGuiResources(process.Handle, 0));
            Set("user_objects", () => ReadGuiResources(process.Handle, 1));
        }
    }
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetGuiResources(IntPtr process, uint flags);

    /// <summary>
    /// Returns once data is readable, the channel completes, or the timeout elapses, and it stays
    /// silent on a timeout. Cancelling stoppingToken still throws, because the exception filter
    /// lets that case through.
    /// </summary>
    internal static async Task WaitForTelemetryAsync(ChannelReader<object> reader, TimeSpan timeout, CancellationToken stoppingToken) {
        using var waitCancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        try {
            waitCancellation.CancelAfter(timeout);
            // This only waits and does not consume an item.
            await reader.WaitToReadAsync(waitCancellation.Token);
        } catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) {
        }
    }

    public override void Dispose() {
        _http.Dispose();
        base.Dispose();
    }
}
