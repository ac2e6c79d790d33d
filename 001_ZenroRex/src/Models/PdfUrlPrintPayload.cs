namespace ZenroRex.Models;

/// <summary>
/// Incoming "URL-as-file" print event. ExpiresAt is the absolute deadline
/// for fetching PdfUrl.
/// </summary>
public record PdfUrlPrintPayload(
    string JobId,
    string PdfUrl,
    string Printer,
    DateTimeOffset ExpiresAt,
    int? Copies = null,
    string? ColorMode = null,
    bool? Duplex = null,
    string? Orientation = null,
    string? PaperSize = null,
    string? Traceparent = null
);
