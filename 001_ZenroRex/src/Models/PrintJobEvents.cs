namespace ZenroRex.Models;

/// <summary>
/// Incoming print event with the file carried inline.
/// </summary>
public record PrintPayload(
    FilePayload File,
    string Printer,
    string JobId,
    int? Copies = null,
    string? ColorMode = null,
    bool? Duplex = null,
    string? Orientation = null,
    string? PaperSize = null,
    DateTimeOffset? ExpiresAt = null);

public record FilePayload(string Mime, string Data);

/// <summary>
/// Holds the same five optional settings, in the same order, as PrintPayload and
/// PdfUrlPrintPayload; keep all three aligned when adding one.
/// </summary>
public record PrintSettings(
    int? Copies,
    string? ColorMode,
    bool? Duplex,
    string? Orientation,
    string? PaperSize);

/// <summary>
/// Payload for the admin remote-access toggle.
/// </summary>
public record RemoteAccessRequest(bool Enabled);

/// <summary>
/// Payload for choosing the default printer.
/// </summary>
public record DefaultPrinterRequest(string? Printer);
