using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenroRex.Tray;

/// <summary>
/// The tray icon: polls the bridge's local API every few seconds and shows TrayStatus's presentation.
/// The bridge's address is the one given on the command line, else the port the bridge publishes in
/// the registry, else 20823.
/// </summary>
internal static class Program
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    private static readonly Dictionary<TrayState, Icon> Icons = [];

    [STAThread]
    private static void Main(string[] args)
    {
        // An address given on the command line needs a trailing slash, or the relative paths such
        // as "api/health" replace its last segment.
        var bridge = new Uri(args.Length > 0 ? args[0] : $"http://127.0.0.1:{PublishedPort() ?? 20823}/");
        Application.EnableVisualStyles();
        // Each of the four calls in a poll may take up to 3 s. A timeout shows up as
        // TaskCanceledException, which counts as unreachable.
        using var http = new HttpClient { BaseAddress = bridge, Timeout = TimeSpan.FromSeconds(3) };
        using var menu = new ContextMenuStrip();
        using var icon = new NotifyIcon { ContextMenuStrip = menu, Visible = true };
        menu.Items.Add("Open dashboard", null, (_, _) => Process.Start(bridge.AbsoluteUri));
        menu.Items.Add("Exit", null, (_, _) => Application.Exit());
        icon.DoubleClick += (_, _) => Process.Start(bridge.AbsoluteUri);
        TrayState? shown = null;
        async Task RefreshAsync()
        {
            var presentation = TrayStatus.Resolve(await ReadSnapshotAsync(http));
            // NotifyIcon on .NET Framework throws when Text is 64 characters or longer, so the
            // headline is cut to 63.
            icon.Text = presentation.Headline.Length < 64 ? presentation.Headline : presentation.Headline.Substring(0, 63);
            // The headline is refreshed on every tick, but the icon, log line and balloon change
            // only when the state changes.
            if (presentation.State == shown) return;
            shown = presentation.State;
            icon.Icon = StateIcon(presentation.State);
            Console.WriteLine($"{DateTimeOffset.Now:T} {presentation.State}: {presentation.Headline} — {presentation.Detail}");
            if (presentation.Detail.Length > 0) icon.ShowBalloonTip(5000, presentation.Headline, presentation.Detail, ToolTipIcon.Info);
        }
        using var timer = new System.Windows.Forms.Timer { Interval = (int)PollInterval.TotalMilliseconds };
        timer.Tick += async (_, _) => await RefreshAsync();
        timer.Start();
        // The first refresh runs now rather than one interval later.
        _ = RefreshAsync();
        Application.Run();
        // Hidden before exit so the icon does not stay in the tray until the pointer passes over
        // it.
        icon.Visible = false;
    }

    /// <summary>The bridge's state from its local API; unreachable when any call fails.</summary>
    internal static async Task<TraySnapshot> ReadSnapshotAsync(HttpClient http)
    {
        var json = new JavaScriptSerializer();
        async Task<Dictionary<string, object?>> Get(string path)
        {
            using var response = await http.GetAsync(path);
            response.EnsureSuccessStatusCode();
            return json.Deserialize<Dictionary<string, object?>>(await response.Content.ReadAsStringAsync());
        }
        try
        {
            // Called only to prove the service answers; its body is not used.
            await Get("api/health");
            var pairing = await Get("api/pairing");
            var updates = await Get("api/updates/status");
            var connection = await Get("api/connection");
            return new TraySnapshot(
                ServiceReachable: true,
                UpdateState: updates["state"] as string,
                PairingStatus: pairing["status"] as string,
                LatestVersion: updates["latestVersion"] as string,
                UpdateRequired: updates["updateRequired"] is true,
                Connected: connection["connected"] is true,
                CloudAllowed: connection["canUseCloud"] is true,
                LastConnectedAt: connection["lastUtc"] is string last
                    ? DateTimeOffset.Parse(last, CultureInfo.InvariantCulture)
                    : null,
                InstalledVersion: updates["installedVersion"] as string);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or ArgumentException or InvalidOperationException)
        {
            return new TraySnapshot(ServiceReachable: false);
        }
    }

    /// <summary>The dashboard port the bridge publishes (DashboardEndpoint.Publish), when it has.</summary>
    private static int? PublishedPort()
    {
        // The 64-bit view makes a 32-bit tray read the same key as the bridge, not the WOW6432Node
        // copy.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(@"Software\SnowBee\OnPremBridge", writable: false);
        // Only a DWORD between 1 and 65535 counts. A missing key, another value type or an
        // out-of-range number falls back to 20823.
        return key?.GetValue("DashboardPort") is int port && port is > 0 and <= 65535 ? port : null;
    }

    /// <summary>
    /// A filled circle: red when the bridge is down or failed, green when connected, amber between. Made once
    /// a state and kept for the program's life, so that no icon handle is made again when a state returns.
    /// </summary>
    private static Icon StateIcon(TrayState state)
    {
        // The handles from GetHicon are never destroyed here, so the cache limits them to one per
        // TrayState value.
        if (Icons.TryGetValue(state, out var made)) return made;
        var colour = state switch
        {
            TrayState.ServiceDown or TrayState.UpdateFailed => Color.Firebrick,
            TrayState.Connected => Color.ForestGreen,
            TrayState.Updating => Color.SteelBlue,
            _ => Color.Orange
        };
        using var bitmap = new Bitmap(16, 16);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(colour))
        {
            graphics.Clear(Color.Transparent);
            // A 14-pixel circle inset by 1 pixel inside the 16×16 bitmap.
            graphics.FillEllipse(brush, 1, 1, 14, 14);
        }
        return Icons[state] = Icon.FromHandle(bitmap.GetHicon());
    }
}
