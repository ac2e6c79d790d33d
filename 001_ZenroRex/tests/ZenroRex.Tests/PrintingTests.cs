using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ZenroRex.Tests;

/// <summary>Printing on Windows printers, through the spooler stand-in.</summary>
public sealed class PrintingTests
{
    /// <summary>
    /// Encoded once and shared, so every job below prints the same two pages.
    /// </summary>
    private static readonly string TwoPages = Convert.ToBase64String(TestPdf.Pages(2));

    private static object Job(string printer, int? copies = null, string? orientation = null, string? paperSize = null,
        DateTimeOffset? expiresAt = null)
        => new { printer, file = new { mime = "application/pdf", data = TwoPages }, copies, orientation, paperSize, expiresAt };

    private static (int Width, int Height) BitmapSize(string path)
    {
        // In a BMP the width and height are little-endian 32-bit integers at byte offsets 18 and
        // 22.
        var header = File.ReadAllBytes(path).AsSpan(18, 8);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), BinaryPrimitives.ReadInt32LittleEndian(header[4..]));
    }

    /// <summary>The white space left of, above, right of and below the test page's blue block on a printed sheet.</summary>
    private static (int Left, int Top, int Right, int Bottom) SpaceAroundBlue(string path)
    {
        var bitmap = File.ReadAllBytes(path);
        var (width, height) = BitmapSize(path);
        // Bounds start inverted so the first blue pixel sets all four; with no blue pixel, Left
        // stays width and Right becomes width - 1.
        var (left, top, right, bottom) = (width, height, 0, 0);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // The 54-byte header precedes the pixels, and rows are padded to a multiple of
                // four bytes: at width 842, 842 × 3 = 2526 rounds up to 2528. y is flipped because
                // the bottom row is stored first.
                var pixel = 54 + (height - 1 - y) * ((width * 3 + 3) & ~3) + x * 3; // bottom-up rows of BGR
                // A pixel counts as blue when its blue byte is at least 200 and its red byte at
                // most 60; green is not checked.
                if (bitmap[pixel] < 200 || bitmap[pixel + 2] > 60) continue;
                (left, top, right, bottom) = (Math.Min(left, x), Math.Min(top, y), Math.Max(right, x), Math.Max(bottom, y));
            }
        return (left, top, width - 1 - right, height - 1 - bottom);
    }

    [Fact]
    public async Task TheSpoolersPrintersAreListed()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);

        var printers = (await bridge.GetJsonAsync("/api/printers")).AsArray().Select(name => (string?)name);

        Assert.Equal(["Front desk", "Warehouse"], printers);
    }

    [Fact]
    public async Task ALocalJobPrintsEachPageOfEachCopyInItsSettings()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);

        var job = await bridge.FinishedJobAsync(await bridge.SendAsync(HttpMethod.Post, "/api/print-jobs",
            Job("Front desk", copies: 2, orientation: "landscape", paperSize: "A4")));

        Assert.Equal("Completed", (string?)job["status"]);
        var printed = bridge.Printed();
        // Each file name ends in an 11-character copyN-pageM part and a 4-character extension,
        // which this slice keeps; two copies of two pages give four files.
        Assert.Equal(["copy1-page1", "copy1-page2", "copy2-page1", "copy2-page2"], printed.Select(name => name[^15..^4]));
        // A4 in landscape at 72 points per inch is 842 by 595.
        Assert.Equal((842, 595), BitmapSize(Path.Combine(bridge.SpoolFolder, "out", printed[0])));
        // The stand-in's sheets have unprintable margins: the page is still centred on the whole sheet.
        var space = SpaceAroundBlue(Path.Combine(bridge.SpoolFolder, "out", printed[0]));
        Assert.Equal((space.Left, space.Top), (space.Right, space.Bottom));
    }

    [Fact]
    public async Task PaperSettingsTheWorkerResolvesAreAppliedOrRefused()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);

        var customA5 = await bridge.FinishedJobAsync(await bridge.SendAsync(HttpMethod.Post, "/api/print-jobs",
            Job("Front desk", paperSize: "A5")));
        // Taken before the refused jobs, to show later that they added nothing.
        var printed = bridge.Printed();
        var unsupported = await bridge.FinishedJobAsync(await bridge.SendAsync(HttpMethod.Post, "/api/print-jobs",
            Job("Front desk", paperSize: "B4")));
        var tooManyCopies = await bridge.FinishedJobAsync(await bridge.SendAsync(HttpMethod.Post, "/api/print-jobs",
            Job("Front desk", copies: 40000)));

        Assert.Equal("Completed", (string?)customA5["status"]);
        // A5 in portrait at 72 points per inch is 420 by 595.
        Assert.Equal((420, 595), BitmapSize(Path.Combine(bridge.SpoolFolder, "out", printed[0])));
        Assert.Contains("Unsupported paper size: B4", (string?)unsupported["error"]);
        Assert.Contains("number of copies exceeds", (string?)tooManyCopies["error"]);
        Assert.Equal(printed, bridge.Printed());
    }

    [Fact]
    public async Task JobsForAMissingPrinterOrPastTheirDeadlineFailWithoutPrinting()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);

        var missing = await bridge.FinishedJobAsync(await bridge.SendAsync(HttpMethod.Post, "/api/print-jobs", Job("Nowhere")));
        // A deadline one minute in the past fails the job before rendering starts.
        var late = await bridge.FinishedJobAsync(await bridge.SendAsync(HttpMethod.Post, "/api/print-jobs",
            Job("Front desk", expiresAt: DateTimeOffset.UtcNow.AddMinutes(-1))));

        Assert.Equal("Failed", (string?)missing["status"]);
        // A printer the spooler does not know fails with Win32 error 1801 in the error text.
        Assert.Contains("Win32 1801", (string?)missing["error"]);
        Assert.Contains("Print deadline passed before rendering", (string?)late["error"]);
        Assert.Empty(bridge.Printed());
    }

    [Fact]
    public async Task AnEmbeddedCloudJobIsPrintedAndReported()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);
        await bridge.PairAsync(cloud);
        await bridge.WaitUntilAsync(async () => (bool)(await bridge.GetJsonAsync("/api/connection"))["connected"]!, "not connected");

        await cloud.Http.PostAsJsonAsync("/stub/print_jobs", new { kind = "embedded", printer = "Warehouse", pdfBase64 = TwoPages });

        // Index 0 is this job, the only one this cloud has received.
        await cloud.WaitUntilAsync(async () => (string?)(await cloud.GetJsonAsync("/stub/print_jobs"))[0]!["status"] == "COMPLETED",
            "COMPLETED was not reported");
        Assert.Equal(2, bridge.Printed().Length);
    }

    [Fact]
    public async Task PrintersAreSyncedOnRefreshAndWhenTheSpoolerChanges()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);
        await bridge.PairAsync(cloud);
        async Task<string[]> Reported() =>
            (await cloud.GetJsonAsync("/stub/print_agents"))[0]!["printers"]?.AsArray().Select(name => (string)name!).ToArray() ?? [];

        var refreshed = await bridge.SendAsync(HttpMethod.Post, "/api/printers/refresh");
        var afterRefresh = await Reported();
        File.AppendAllLines(Path.Combine(bridge.SpoolFolder, "printers"), ["Label"]);

        Assert.True(refreshed.IsSuccessStatusCode);
        Assert.Equal(["Front desk", "Warehouse"], afterRefresh);
        await cloud.WaitUntilAsync(async () => (await Reported()).Contains("Label"), "the new printer was not synced");
    }
}
