/*
 * Record pairing ZPL text with an optional target host and port.
 */
namespace ZenroRex.Models;

public record ZplClaim(string Zpl, string? TargetHost, int? TargetPort);
