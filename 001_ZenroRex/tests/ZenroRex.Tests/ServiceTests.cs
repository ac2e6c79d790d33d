using Xunit;

namespace ZenroRex.Tests;

/// <summary>The bridge as a service manager runs and stops it.</summary>
public sealed class ServiceTests
{
    [Fact]
    public async Task AStopBySigtermEndsCleanlyWithoutACrashRecord()
    {
        await using var cloud = await RunningProgram.StartCloudAsync();
        await using var bridge = await RunningProgram.StartBridgeAsync(cloud.BaseUrl);

        bridge.Signal("TERM");

        // SIGTERM must end the bridge with exit code 0.
        Assert.Equal(0, await bridge.ExitCodeAsync());
        // GetFiles throws if the folder is missing, so the crashes folder must exist and be empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(RunningProgram.DataDirectory, "crashes")));
    }
}
