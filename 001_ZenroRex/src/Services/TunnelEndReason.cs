/*
 * Lists five tunnel end reasons: closed, expired, replaced, rejected and stopped.
 */
namespace ZenroRex.Services;

public enum TunnelEndReason
{
    Closed,
    Expired,
    Replaced,
    Rejected,
    Stopped,
}
