using System.Text.Json.Nodes;
using ZenroRex.Services;
using Xunit;

namespace ZenroRex.Tests;

/// <summary>ClientTelemetryReporter sending to the cloud stand-in from a paired bridge.</summary>
public sealed class TelemetryTests
{
    private static async Task<bool> ArrivedAsync(RunningProgram cloud, string kind, Func<JsonNode, bool> match)
        => (await cloud.GetJsonAsync("/stub/telemetry"))[kind]!.AsArray().Any(item => match(item!));

    [Fact]
    public async Task APrintJobsTracesAndLogEventsArrive()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);
        await bridge.PairAsync(cloud);

        // The printer named here does not exist, yet both print traces are still expected, so the
        // traces do not depend on the job's outcome.
        await bridge.SendAsync(HttpMethod.Post, "/api/print-jobs",
            new { printer = "No such printer", file = new { mime = "application/pdf", data = "JVBERi0=" } });

        foreach (var name in new[] { "bridge.print.request", "bridge.print.execute" })
            await cloud.WaitUntilAsync(() => ArrivedAsync(cloud, "traces", trace => (string?)trace["name"] == name),
                name + " did not arrive");
        await cloud.WaitUntilAsync(() => ArrivedAsync(cloud, "events", item => (string?)item["name"] == "bridge.log"),
            "no bridge.log event arrived");
    }

    [Fact]
    public async Task DurableTracesAndInstallerLogsOfAnEarlierRunArriveAfterARestart()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        // The first bridge only pairs and is disposed before anything is written, so the records
        // made below are left for the next run to find.
        await using (var first = await RunningProgram.StartBridgeAsync(cloud.BaseUrl))
            await first.PairAsync(cloud);
        var paths = new BridgePaths(RunningProgram.DataDirectory);
        // The durable trace is started but never disposed, so it stands for a trace cut short in
        // an earlier run.
        new ClientTelemetryQueue(paths).StartTrace("test.interrupted", durable: true);
        var log = Path.Combine(paths.UpdateDirectory, "installer-test.log");
        // Ten lines in all: nine ordinary ones and a last one carrying a property value, which
        // must arrive redacted.
        File.WriteAllLines(log, Enumerable.Range(1, 9).Select(line => $"MSI line {line}").Append("PROPERTY password=hunter2"));
        var installerLogs = new InstallerLogTelemetry(paths);
        // The log is registered with a version and a trace header and then marked ready, which is
        // what lets the restarted bridge pick it up.
        installerLogs.MarkReady(installerLogs.Start(log, "2.0.0", "00-0af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-01"));

        // freshData: false keeps the first run's data directory, with the pairing and the records
        // written above.
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl, freshData: false);

        await cloud.WaitUntilAsync(() => ArrivedAsync(cloud, "traces", trace => (string?)trace["name"] == "test.interrupted"),
            "the interrupted trace did not arrive");
        // Ten lines are expected to come in exactly two batches, so the log is split rather than
        // sent whole.
        await cloud.WaitUntilAsync(async () => (await cloud.GetJsonAsync("/stub/telemetry"))["logs"]!.AsArray().Count == 2,
            "the installer log did not arrive in two batches");
        var lines = (await cloud.GetJsonAsync("/stub/telemetry"))["logs"]!.AsArray()
            .SelectMany(batch => batch!["lines"]!.AsArray()).Select(line => (string?)line!["message"]).ToList();
        Assert.Equal(10, lines.Count);
        // The property line is replaced as a whole, so neither the property nor its value is
        // passed on.
        Assert.Equal("[MSI line redacted: sensitive property]", lines[^1]);
        // After delivery the interrupted trace's file must be gone from the telemetry folder.
        Assert.False(Kept("test.interrupted"));
    }

    [Fact]
    public async Task NothingDurableIsLostWhileTheCloudIsDown()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using (var first = await RunningProgram.StartBridgeAsync(cloud.BaseUrl))
            await first.PairAsync(cloud);
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl, freshData: false);
        // The restarted bridge must report Boarded before the cloud is frozen, so that sends are
        // attempted at all.
        await bridge.WaitUntilAsync(async () => (string?)(await bridge.GetJsonAsync("/api/pairing"))["status"] == "Boarded", "not boarded");

        const string failedSend = "Sending bridge telemetry failed";
        // SIGSTOP freezes the cloud process without closing it. The CONT in the finally block
        // resumes it even when an assertion fails, so the later waits and disposal can go on.
        cloud.Signal("STOP");
        try
        {
            // Split gives one more part than there are failure messages; a larger count later
            // proves a send was tried after the trace was written.
            var failures = bridge.Output.Split(failedSend).Length;
            // Disposal ends the trace at once; being durable, it must stay on disk until a send
            // succeeds.
            using (var trace = new ClientTelemetryQueue(new BridgePaths(RunningProgram.DataDirectory)).StartTrace("test.while_down", durable: true)) { }
            await bridge.WaitUntilAsync(() => Task.FromResult(bridge.Output.Split(failedSend).Length > failures),
                "the bridge did not try to send while the cloud was down", seconds: 60);
            Assert.True(Kept("test.while_down"));
        }
        finally
        {
            cloud.Signal("CONT");
        }

        await cloud.WaitUntilAsync(() => ArrivedAsync(cloud, "traces", trace => (string?)trace["name"] == "test.while_down"),
            "the trace kept while the cloud was down did not arrive");
        // Removal can lag behind arrival, so it is polled as well.
        await cloud.WaitUntilAsync(() => Task.FromResult(!Kept("test.while_down")), "the delivered trace was not removed");
    }

    /// <summary>
    /// Matches the name as it appears in compact JSON, with no space after the colon.
    /// </summary>
    private static bool Kept(string traceName)
        => Directory.GetFiles(Path.Combine(RunningProgram.DataDirectory, "telemetry"), "*.json")
            .Any(path => File.ReadAllText(path).Contains($"\"Name\":\"{traceName}\""));
}
