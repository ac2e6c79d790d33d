namespace ZenroRex.Tray;

/// <summary>
/// What the tray knows of the bridge, from its local API: /api/health (reachable),
/// /api/updates/status, /api/pairing and /api/connection.
/// </summary>
public sealed record TraySnapshot(
    bool ServiceReachable,
    string? UpdateState = null,
    string? PairingStatus = null,
    string? LatestVersion = null,
    bool UpdateRequired = false,
    bool Connected = false,
    bool CloudAllowed = false,
    DateTimeOffset? LastConnectedAt = null,
    string? InstalledVersion = null);
