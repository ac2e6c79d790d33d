/*
 * Immutable positional record carrying a print job's status, optional error and expiry time.
 */
using ZenroRex.Models;

namespace ZenroRex.Services;

public sealed record PendingPrintReport(
    string JobId,
    PrintJobStatus Status,
    string? Error,
    DateTimeOffset ExpiresAt,
    string? ParentTraceparent);
