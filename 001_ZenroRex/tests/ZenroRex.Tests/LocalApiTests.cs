using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ZenroRex.Tests;

/// <summary>The bridge's local API, on the bridge as Program.cs builds it.</summary>
public sealed class LocalApiTests
{
    [Fact]
    public async Task TheDashboardIsServedAtTheRoot()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);

        var page = await bridge.Http.GetStringAsync("/");

        // The root must return the dashboard file from the source tree unchanged.
        Assert.Equal(await File.ReadAllTextAsync(Path.Combine(RunningProgram.Root, "001_ZenroRex/src/wwwroot/index.html")), page);
    }

    [Fact]
    public async Task DefaultPrinterIsSavedAndReadBack()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);

        // A PUT marked as local; without the header it is refused, as the last test shows.
        var saved = await bridge.SendAsync(HttpMethod.Put, "/api/printers/default", new { printer = "Front desk" });

        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.Equal("Front desk", (string?)(await bridge.GetJsonAsync("/api/printers/default"))["printer"]);
    }

    [Fact]
    public async Task PrintJobsAreListedAndAnUnknownOneIsNotFound()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);

        Assert.Empty((await bridge.GetJsonAsync("/api/print-jobs")).AsArray());
        // A fresh random id can match no stored job.
        Assert.Equal(HttpStatusCode.NotFound, (await bridge.Http.GetAsync($"/api/print-jobs/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task PrintRequestsWithoutPrinterOrWithBadBase64AreRefused()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);

        var withoutPrinter = await bridge.SendAsync(HttpMethod.Post, "/api/print-jobs",
            new { file = new { mime = "application/pdf", data = "JVBERi0=" } });
        var badBase64 = await bridge.SendAsync(HttpMethod.Post, "/api/print-jobs",
            new { printer = "Front desk", file = new { mime = "application/pdf", data = "not base64!" } });

        Assert.Equal(HttpStatusCode.BadRequest, withoutPrinter.StatusCode);
        Assert.Contains("No printer specified", await withoutPrinter.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, badBase64.StatusCode);
        Assert.Contains("Invalid base64", await badBase64.Content.ReadAsStringAsync());
        // Refused requests leave no job behind.
        Assert.Empty((await bridge.GetJsonAsync("/api/print-jobs")).AsArray());
    }

    [Fact]
    public async Task ForeignOriginsAndUnmarkedChangesAreForbidden()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);

        using var foreign = new HttpRequestMessage(HttpMethod.Get, "/api/health");
        // A foreign Origin header alone makes even a read-only health request forbidden.
        foreign.Headers.Add("Origin", "https://example.invalid");
        // bridge.Http sends no X-NorveRio-Local-Request header, unlike SendAsync.
        var unmarked = await bridge.Http.PutAsJsonAsync("/api/printers/default", new { printer = "Front desk" });

        Assert.Equal(HttpStatusCode.Forbidden, (await bridge.Http.SendAsync(foreign)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, unmarked.StatusCode);
        // The refused PUT changed nothing: the default printer is still unset.
        Assert.Null((string?)(await bridge.GetJsonAsync("/api/printers/default"))["printer"]);
    }
}
