/*
 * Picks, publishes and opens the local dashboard address. Production picks a port by trying to
 * bind from 20823 upward. The chosen port is written to a 64-bit HKLM registry value so another
 * process can find it. Opening the dashboard polls that value and a health endpoint until one
 * answers, then launches the default browser. Registry work runs only on Windows; elsewhere
 * publishing does nothing and reading falls back to the preferred port.
 */
namespace ZenroRex.Services;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

using Microsoft.Win32;

internal static class DashboardEndpoint {
    public const int DevelopmentPort = 5250;
    public const int PreferredProductionPort = 20823;

    /// <summary>
    /// This limits the scan to ports 20823 through 21822.
    /// </summary>
    private const int MaximumFallbackAttempts = 1000;
    private const string RegistryPath = @"Software\SnowBee\OnPremBridge";
    private const string RegistryValueName = "DashboardPort";

    /// <summary>
    /// Returns the first port that a test loopback listener could bind, and throws if all 1000
    /// candidates fail.
    /// </summary>
    public static int SelectProductionPort() {
        for (var i = 0; i < MaximumFallbackAttempts; i++) {
            var candidate = PreferredProductionPort + i;
            if (CanBind(candidate)) {
                return candidate;
            }
        }

        throw new InvalidOperationException($"Could not find an available dashboard port between {PreferredProductionPort} and {PreferredProductionPort + MaximumFallbackAttempts - 1}.");
    }

    public static string GetUrl(int port) {
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// Stores the port as a DWORD, creating the key if it is missing.
    /// </summary>
    public static void Publish(int port) {
        if (!OperatingSystem.IsWindows()) {
            return;
        }

        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.CreateSubKey(RegistryPath, writable: true);
        key.SetValue(RegistryValueName, port, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Polls every 250 ms for up to 15 seconds. It rereads the registry each round, so a port
    /// published after the call began is still found. If nothing ever answers, it opens the last
    /// URL it tried anyway.
    /// </summary>
    public static async Task OpenDashboardAsync() {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(15);
        Uri? mostRecentUri = null;
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
        while (DateTimeOffset.UtcNow < deadline) {
            // When no valid port is published, the preferred port is used.
            var port = ReadPublishedPort() ?? PreferredProductionPort;
            mostRecentUri = new Uri(GetUrl(port) + "/");
            try {
                using var response = await client.GetAsync(new Uri(mostRecentUri, "api/health"));
                if (response.IsSuccessStatusCode) {
                    OpenInDefaultBrowser(mostRecentUri);
                    return;
                }
            } catch (HttpRequestException) {
            } catch (TaskCanceledException) {
            }

            await Task.Delay(TimeSpan.FromMilliseconds(250));
        }

        OpenInDefaultBrowser(mostRecentUri ?? new Uri(GetUrl(PreferredProductionPort) + "/"));
    }

    /// <summary>
    /// The listener is stopped in every outcome, so a successful probe does not keep the port.
    /// </summary>
    private static bool CanBind(int port) {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try {
            listener.Start();
            return true;
        } catch (SocketException) {
            return false;
        } finally {
            listener.Stop();
        }
    }

    private static int? ReadPublishedPort() {
        if (!OperatingSystem.IsWindows()) {
            return null;
        }

        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(RegistryPath, writable: false);
        // A missing key, a value that is not an int, or a value outside 1–65535 all yield null.
        if (key?.GetValue(RegistryValueName) is not int port || port is <= 0 or > 65535) {
            return null;
        }

        return port;
    }

    private static void OpenInDefaultBrowser(Uri uri) {
        // UseShellExecute lets the OS hand the URL to the default browser; using also accepts a
        // null process.
        using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) {
            UseShellExecute = true,
        });
    }
}
