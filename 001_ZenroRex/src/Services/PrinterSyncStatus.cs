/*
 * Immutable value record pairing reported printer names with an optional timestamp and optional
 * error text.
 */
namespace ZenroRex.Services;

public record PrinterSyncStatus(string[] ReportedPrinters, DateTimeOffset? LastReportedAt, string? Error);
