using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ZenroRex.Tests;

/// <summary>UpdateService's checks against the releases the cloud stand-in publishes.</summary>
public sealed class UpdateTests
{
    private static async Task<RunningProgram> StartWithReleaseAsync(RunningProgram cloud, object release)
    {
        (await cloud.Http.PutAsJsonAsync("/stub/bridge_release", release)).EnsureSuccessStatusCode();
        return await RunningProgram.StartBridgeAsync(cloud.BaseUrl, arguments: []);
    }

    /// <summary>The update status once the startup check has finished.</summary>
    private static async Task<JsonNode> CheckedStatusAsync(RunningProgram bridge)
    {
        JsonNode? status = null;
        // Keeps the last reply in status while polling, so the caller gets the very reply that
        // ended the wait without a second request.
        await bridge.WaitUntilAsync(async () => (string?)(status = await bridge.GetJsonAsync("/api/updates/status"))["state"] != "Checking",
            "the update check did not finish");
        return status!;
    }

    [Fact]
    public async Task ACurrentBridgeIsUpToDateAndMayUseTheCloud()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await StartWithReleaseAsync(cloud,
            new { version = "1.0.0", minimumSupportedVersion = "0.9.0", msiBase64 = "AAAA" });

        var status = await CheckedStatusAsync(bridge);

        Assert.Equal("UpToDate", (string?)status["state"]);
        Assert.Equal("1.0.0", (string?)status["latestVersion"]);
        Assert.True((bool)(await bridge.GetJsonAsync("/api/connection"))["canUseCloud"]!);
    }

    [Fact]
    public async Task ABridgeBelowTheMinimumIsBlockedFromCloudAndPrinting()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await StartWithReleaseAsync(cloud,
            new { version = "9.0.0", minimumSupportedVersion = "9.0.0", msiBase64 = "AAAA" });

        var status = await CheckedStatusAsync(bridge);
        // The print request is expected to be refused with 503 while an update is required.
        var print = await bridge.SendAsync(HttpMethod.Post, "/api/print-jobs",
            new { printer = "Front desk", file = new { mime = "application/pdf", data = "JVBERi0=" } });

        Assert.True((bool)status["updateRequired"]!);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, print.StatusCode);
        // The same required update also turns canUseCloud off.
        Assert.False((bool)(await bridge.GetJsonAsync("/api/connection"))["canUseCloud"]!);
    }

    [Fact]
    public async Task ADownloadThatDoesNotMatchItsChecksumFails()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await StartWithReleaseAsync(cloud,
            new { version = "2.0.0", minimumSupportedVersion = "1.0.0", msiBase64 = "AAAA", sha256 = new string('0', 64) });

        await bridge.WaitUntilAsync(async () => (string?)(await bridge.GetJsonAsync("/api/updates/status"))["state"] == "Failed",
            "the update did not fail");
        // Read again after the wait, because the polling reply is not kept in this test.
        var status = await bridge.GetJsonAsync("/api/updates/status");

        Assert.Contains("does not match its SHA-256 checksum", (string?)status["error"]);
        // A failed download is not a required update, so cloud use stays allowed.
        Assert.False((bool)status["updateRequired"]!);
        Assert.True((bool)(await bridge.GetJsonAsync("/api/connection"))["canUseCloud"]!);
    }
}
