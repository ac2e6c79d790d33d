namespace ZenroRex.Tray;

/// <summary>
/// The tray icon's possible states, in rough order from broken to fully healthy.
/// </summary>
public enum TrayState
{
    ServiceDown = 0,
    UpdateFailed = 1,
    NotOnboarded = 2,
    Registering = 3,
    Updating = 4,
    UpdateRequired = 5,
    Disconnected = 6,
    Connected = 7,
}

public sealed record TrayPresentation(TrayState State, string Headline, string Detail);

public static class TrayStatus
{
    /// <summary>
    /// Resolves the tray state from a local-API snapshot. Order matters: service health
    /// first, then update failure, pairing, an in-flight update, a required update, then
    /// connectivity. Pairing is checked before connectivity because a bridge that was
    /// never boarded has never connected and should say so clearly.
    /// </summary>
    public static TrayPresentation Resolve(TraySnapshot snapshot)
    {
        if (!snapshot.ServiceReachable)
        {
            return new TrayPresentation(TrayState.ServiceDown, "Bridge service is not running",
                "Start the NorveRio On-prem Bridge service, or reinstall the bridge.");
        }

        if (snapshot.UpdateState == "Failed")
        {
            return new TrayPresentation(TrayState.UpdateFailed, "Update failed",
                "Open the dashboard for details; the bridge keeps running the installed version.");
        }

        if (snapshot.PairingStatus == "ReadyForBoarding")
        {
            return new TrayPresentation(TrayState.NotOnboarded, "Not onboarded",
                "Open the dashboard for the pairing code, then board this bridge in NorveRio.");
        }

        // Any pairing status other than ReadyForBoarding and Boarded, including null, is shown as
        // still registering.
        if (snapshot.PairingStatus != "Boarded")
        {
            return new TrayPresentation(TrayState.Registering, "Registering…",
                "Waiting for the bridge to register with NorveRio.");
        }

        // Checked before the required-update branch, so a required update that is already
        // downloading or installing shows progress rather than "Update required".
        if (snapshot.UpdateState is not null && UpdatingStates.Contains(snapshot.UpdateState))
        {
            return new TrayPresentation(TrayState.Updating,
                snapshot.LatestVersion is null ? "Updating…" : $"Updating to {snapshot.LatestVersion}…",
                "Print jobs resume automatically when the update finishes.");
        }

        // Either source alone is enough: the flag or the UpdateState string.
        if (snapshot.UpdateRequired || snapshot.UpdateState == "UpdateRequired")
        {
            return new TrayPresentation(TrayState.UpdateRequired,
                "Update required",
                snapshot.LatestVersion is null
                    ? "A required update is pending."
                    : $"Version {snapshot.LatestVersion} must be installed before printing can continue.");
        }

        // A live connection with cloud access disallowed is still reported as disconnected.
        if (!snapshot.Connected || !snapshot.CloudAllowed)
        {
            // The "g" format gives short date and time in the current culture.
            var last = snapshot.LastConnectedAt is { } at
                ? $"Last connected {at.LocalDateTime:g}."
                : "Not connected to NorveRio.";
            return new TrayPresentation(TrayState.Disconnected, "Disconnected", last);
        }

        // The detail is empty when the installed version is unknown.
        return new TrayPresentation(TrayState.Connected, "Connected",
            snapshot.InstalledVersion is null ? "" : $"Version {snapshot.InstalledVersion}.");
    }

    /// <summary>
    /// Contains compares ordinally and case-sensitively; any state outside this list falls through
    /// to the later checks.
    /// </summary>
    private static readonly string[] UpdatingStates =
        ["Checking", "Downloading", "Verifying", "WaitingForIdle", "Installing"];
}
