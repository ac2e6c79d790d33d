using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ZenroRex.Tests;

/// <summary>Jobs, checks and remote connections the cloud stand-in sends a paired bridge, with a label printer on the site.</summary>
public sealed class CloudJobTests
{
    /// <summary>
    /// Disposes the bridge before the cloud, the reverse of the order PairedAsync starts them.
    /// </summary>
    private sealed record Site(RunningProgram Cloud, RunningProgram Bridge) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await Bridge.DisposeAsync();
            await Cloud.DisposeAsync();
        }
    }

    /// <summary>
    /// The third printer is a name, a tab and the address 127.0.0.2. If any step throws, whatever
    /// was started is disposed before rethrowing, so no process outlives a failed setup.
    /// </summary>
    private static async Task<Site> PairedAsync()
    {
        var cloud = await RunningProgram.StartCloudAsync();
        RunningProgram? bridge = null;
        try
        {
            bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl, printers: ["Front desk", "Warehouse", "Label\t127.0.0.2"]);
            await bridge.PairAsync(cloud);
            await bridge.WaitUntilAsync(async () => (bool)(await bridge.GetJsonAsync("/api/connection"))["connected"]!, "not connected");
            return new Site(cloud, bridge);
        }
        catch
        {
            if (bridge is not null) await bridge.DisposeAsync();
            await cloud.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// The id field depends on how the route ends: print_jobs replies carry jobId,
    /// network_printer_checks replies requestId, other routes id.
    /// </summary>
    private static async Task<string> SendAsync(RunningProgram cloud, string route, object body)
        => (string)(await (await cloud.Http.PostAsJsonAsync(route, body)).Content.ReadFromJsonAsync<JsonNode>())!
            [route.EndsWith("print_jobs") ? "jobId" : route.EndsWith("checks") ? "requestId" : "id"]!;

    /// <summary>
    /// The cloud's entry gets a status only once the bridge reports an outcome. The job must
    /// already be listed, since First throws when nothing matches.
    /// </summary>
    private static async Task<JsonNode> ReportedAsync(RunningProgram cloud, string jobId)
    {
        JsonNode? job = null;
        await cloud.WaitUntilAsync(async () =>
            (job = (await cloud.GetJsonAsync("/stub/print_jobs")).AsArray().First(item => (string?)item!["jobId"] == jobId))!["status"] is not null,
            $"no outcome was reported for {jobId}");
        return job!;
    }

    [Fact]
    public async Task APdfByUrlJobIsPrintedAndOneWhoseLinkExpiredFails()
    {
        await using var site = await PairedAsync();
        var (cloud, bridge) = site;
        var pdf = Convert.ToBase64String(TestPdf.Pages(2));

        var printed = await SendAsync(cloud, "/stub/print_jobs", new { kind = "url", printer = "Warehouse", pdfBase64 = pdf });
        // Zero seconds makes the link unusable by the time the bridge fetches it, which the error
        // shows as status 410.
        var expired = await SendAsync(cloud, "/stub/print_jobs",
            new { kind = "url", printer = "Warehouse", pdfBase64 = pdf, pdfUrlExpiresInSeconds = 0 });

        Assert.Equal("COMPLETED", (string?)(await ReportedAsync(cloud, printed))["status"]);
        var failed = await ReportedAsync(cloud, expired);
        Assert.Equal("FAILED", (string?)failed["status"]);
        Assert.Contains("(410)", (string?)failed["error"]);
        // Two pages from the first job only; the expired one printed nothing.
        Assert.Equal(2, bridge.Printed().Length);
    }

    [Fact]
    public async Task ZplJobsReachTheLabelPrinterOrTheWindowsQueueByteForByte()
    {
        await using var site = await PairedAsync();
        var (cloud, bridge) = site;
        await using var labelPrinter = await RunningProgram.StartLabelPrinterAsync("127.0.0.2");
        // Ü lies outside ASCII, so the byte checks below fail if either path re-encodes the text.
        const string label = "^XA^CI28^FO50,50^A0N,40,40^FDÜber 42^FS^XZ";

        var network = await SendAsync(cloud, "/stub/print_jobs",
            new { kind = "zpl", printer = "Label", zpl = label, targetHost = "127.0.0.2", targetPort = 9100 });
        var queued = await SendAsync(cloud, "/stub/print_jobs", new { kind = "zpl", printer = "Front desk", zpl = label });

        Assert.Equal("COMPLETED", (string?)(await ReportedAsync(cloud, network))["status"]);
        Assert.Equal("COMPLETED", (string?)(await ReportedAsync(cloud, queued))["status"]);
        var expected = System.Text.Encoding.UTF8.GetBytes(label);
        await labelPrinter.WaitUntilAsync(() => Task.FromResult(Directory.GetFiles(labelPrinter.LabelFolder).Length == 1), "no label arrived");
        Assert.Equal(expected, File.ReadAllBytes(Directory.GetFiles(labelPrinter.LabelFolder)[0]));
        Assert.Equal(expected, File.ReadAllBytes(Path.Combine(bridge.SpoolFolder, "out", Assert.Single(bridge.Printed()))));
    }

    [Fact]
    public async Task NetworkPrinterChecksReportThePrintersStateOrThatItIsUnreachable()
    {
        await using var site = await PairedAsync();
        var (cloud, bridge) = site;
        await using var labelPrinter = await RunningProgram.StartLabelPrinterAsync("127.0.0.2", "paper_out=1", "rfid.enable=on",
            "model=ZT411-300dpi", "dots_per_mm=12", "ezpl.print_width=1248", "zpl.label_length=1824");

        var identified = await SendAsync(cloud, "/stub/network_printer_checks",
            new { host = "127.0.0.2", port = 9100, printerName = "Label", identify = true });
        var unreachable = await SendAsync(cloud, "/stub/network_printer_checks",
            new { host = "127.0.0.9", port = 9100, printerName = "Gone", identify = true });
        // A result route succeeds only once the bridge has reported that check.
        await cloud.WaitUntilAsync(async () =>
            (await cloud.Http.GetAsync($"/stub/network_printer_checks/{identified}")).IsSuccessStatusCode &&
            (await cloud.Http.GetAsync($"/stub/network_printer_checks/{unreachable}")).IsSuccessStatusCode, "no check results");
        var result = await cloud.GetJsonAsync($"/stub/network_printer_checks/{identified}");
        var missing = await cloud.GetJsonAsync($"/stub/network_printer_checks/{unreachable}");

        Assert.True((bool)result["reachable"]!);
        Assert.True((bool)result["status"]!["paperOut"]!);
        Assert.False((bool)result["status"]!["headOpen"]!);
        var capabilities = result["capabilities"]!;
        // Sizes follow from the settings: 1248 dots / 12 per mm = 104 mm wide, 1824 / 12 = 152 mm
        // long.
        Assert.Equal(("ZT411-300dpi", "V93.21.26Z", 300, 104, 152, true),
            ((string?)capabilities["model"], (string?)capabilities["firmware"], (int)capabilities["dpi"]!,
                (int)capabilities["printWidthMm"]!, (int)capabilities["labelLengthMm"]!, (bool)capabilities["rfid"]!));
        Assert.False((bool)missing["reachable"]!);
        Assert.NotNull((string?)missing["error"]);
    }

    [Fact]
    public async Task RemoteAccessServesTheDevicePageUntilClosedOrDisabled()
    {
        await using var site = await PairedAsync();
        var (cloud, bridge) = site;
        await using var labelPrinter = await RunningProgram.StartLabelPrinterAsync("127.0.0.2");
        var opened = (await (await cloud.Http.PostAsJsonAsync("/stub/remote_connections",
            new { targetUrl = "http://127.0.0.2/", minutes = 10 })).Content.ReadFromJsonAsync<JsonNode>())!;
        var id = (string)opened["id"]!;
        async Task<JsonArray> Connections() => (await bridge.GetJsonAsync("/api/remote-access"))["connections"]!.AsArray();

        // The public URL only reaches the printer once the bridge lists the tunnel as connected.
        await bridge.WaitUntilAsync(async () => (await Connections()).Any(item => (bool)item!["connected"]!), "the tunnel did not open");
        var page = await cloud.Http.GetStringAsync((string)opened["publicUrl"]!);
        var closed = await bridge.SendAsync(HttpMethod.Post, $"/api/remote-access/connections/{id}/close");
        await bridge.SendAsync(HttpMethod.Put, "/api/remote-access", new { enabled = false });
        // Opened after remote access is off, so the bridge closes it for that reason.
        await cloud.Http.PostAsJsonAsync("/stub/remote_connections", new { targetUrl = "http://127.0.0.2/", minutes = 10 });

        Assert.Contains("ZD421-203dpi", page);
        Assert.Equal(HttpStatusCode.Accepted, closed.StatusCode);
        // Closed in order: the first by the bridge's close route, the second because remote access
        // was disabled.
        await cloud.WaitUntilAsync(async () =>
            (await cloud.GetJsonAsync("/stub/remote_connections")).AsArray().Select(item => (string?)item!["closedReason"])
                .SequenceEqual(["CLOSED_ON_BRIDGE", "REMOTE_ACCESS_DISABLED"]), "the connections were not closed as expected");
        Assert.Empty(await Connections());
    }
}
