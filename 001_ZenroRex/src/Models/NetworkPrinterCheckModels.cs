/*
 * Immutable records describe a network printer check. A request names the host, port and printer,
 * and a result reports reachability, an error text, status flags and optional capabilities.
 */
namespace ZenroRex.Models;

/// <summary>
/// Identify is false when the caller leaves it out.
/// </summary>
public record NetworkPrinterCheckRequest(
    string RequestId,
    string Host,
    int Port,
    string PrinterName,
    bool Identify = false);

public record NetworkPrinterStatus(
    bool PaperOut,
    bool Paused,
    bool HeadOpen,
    bool RibbonOut);

/// <summary>
/// The position and offset values are null when they are not supplied.
/// </summary>
public record NetworkPrinterCapabilities(
    string Model,
    string Firmware,
    int? Dpi,
    int? PrintWidthMm,
    int? LabelLengthMm,
    bool? Rfid,
    double? LeftPositionMm = null,
    double? LabelTopMm = null,
    int? LeftOffsetDots = null,
    int? TopOffsetDots = null);

public record NetworkPrinterCheckResult(
    string RequestId,
    bool Reachable,
    string? Error,
    NetworkPrinterStatus Status,
    NetworkPrinterCapabilities? Capabilities = null);
