/*
 * Record of a bridge update snapshot: state, three version strings, check times, required flag and
 * error; the last two flags default when omitted.
 */
namespace ZenroRex.Models;

public record UpdateStatusResponse(
    BridgeUpdateState State,
    string? InstalledVersion,
    string? LatestVersion,
    string? MinimumSupportedVersion,
    DateTimeOffset? LastSuccessfulCheck,
    DateTimeOffset? NextCheck,
    bool UpdateRequired,
    string? Error,
    bool InitialUpdateComplete = true,
    bool UpdatesSkipped = false);
