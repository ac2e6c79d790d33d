/*
 * Checks the order of TrayStatus.Resolve's rules with one snapshot per state, plus the headline
 * and detail text of two cases.
 */
using ZenroRex.Tray;
using Xunit;

namespace ZenroRex.Tests;

public sealed class TrayStatusTests
{
    /// <summary>Each snapshot also matches every rule after its own, so each state shows that its rule comes first.</summary>
    [Fact]
    public void ResolveChecksServiceThenUpdateFailureThenPairingThenUpdatesThenConnectivity()
    {
        // Positional values in order: ServiceReachable, UpdateState, PairingStatus, LatestVersion,
        // UpdateRequired, Connected, CloudAllowed, LastConnectedAt, InstalledVersion.
        var healthy = new TraySnapshot(true, "UpToDate", "Boarded", "2.0.0", false, true, true, DateTimeOffset.UtcNow, "1.0.0");

        var cases = new (TraySnapshot Snapshot, TrayState Expected)[]
        {
            (new TraySnapshot(false, "Failed", "ReadyForBoarding", UpdateRequired: true), TrayState.ServiceDown),
            (healthy with { UpdateState = "Failed", PairingStatus = "ReadyForBoarding", UpdateRequired = true, Connected = false }, TrayState.UpdateFailed),
            (healthy with { PairingStatus = "ReadyForBoarding", UpdateState = "Installing", Connected = false }, TrayState.NotOnboarded),
            (healthy with { PairingStatus = "Registering", UpdateState = "Installing", Connected = false }, TrayState.Registering),
            (healthy with { UpdateState = "WaitingForIdle", UpdateRequired = true, Connected = false }, TrayState.Updating),
            (healthy with { UpdateState = "UpdateRequired", Connected = false }, TrayState.UpdateRequired),
            (healthy with { UpdateRequired = true, Connected = false }, TrayState.UpdateRequired),
            (healthy with { CloudAllowed = false }, TrayState.Disconnected),
            (healthy, TrayState.Connected),
        };

        Assert.All(cases, item => Assert.Equal(item.Expected, TrayStatus.Resolve(item.Snapshot).State));
        // cases[4] is the WaitingForIdle snapshot, and its headline names LatestVersion 2.0.0.
        Assert.Equal("Updating to 2.0.0…", TrayStatus.Resolve(cases[4].Snapshot).Headline);
        Assert.Equal("Not connected to NorveRio.", TrayStatus.Resolve(healthy with { Connected = false, LastConnectedAt = null }).Detail);
    }
}
