namespace ZenroRex.Services;

/// <summary>One metadata-only diagnostic. Printer names, document titles, file paths and similar work details do not belong here.</summary>
public sealed record ClientTelemetryEvent(
    string Name,
    string Severity,
    Dictionary<string, string> Attributes,
    string? ExceptionType = null,
    string? ExceptionMessage = null,
    string? ExceptionStack = null);
