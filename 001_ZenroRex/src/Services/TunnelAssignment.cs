/*
 * Immutable record grouping an id, two URIs, a token and an expiry time, compared by value.
 */
using System;

namespace ZenroRex.Services
{
    public sealed record TunnelAssignment(string Id, Uri TargetUrl, Uri RelayUrl, string BridgeToken, DateTimeOffset ExpiresAt);
}
