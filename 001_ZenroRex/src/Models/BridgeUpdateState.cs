/*
 * Names eight bridge update states, from checking through installing, required update or failure.
 */
namespace ZenroRex.Models;

public enum BridgeUpdateState
{
    Checking,
    UpToDate,
    Downloading,
    Verifying,
    WaitingForIdle,
    Installing,
    UpdateRequired,
    Failed,
}
