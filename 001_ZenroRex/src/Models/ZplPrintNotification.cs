/*
 * Record for a print job notification: job id, printer, expiry, optional Traceparent.
 */
namespace ZenroRex.Models;

public record ZplPrintNotification(
    string JobId,
    string Printer,
    DateTimeOffset ExpiresAt,
    string? Traceparent = null);
