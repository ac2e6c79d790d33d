/*
 * Turns optional, string-based print settings into the short codes that native Windows print calls
 * use. Resolve first checks the copy count and paper name. If the printer's supported paper list
 * lacks the requested code, Resolve switches to a custom size given in tenths of a millimetre and
 * sets the paper code to 0. Orientation and colour stay portrait and colour unless their strings
 * match "landscape" or "monochrome", ignoring case.
 */
namespace ZenroRex.Services;

using ZenroRex.Models;

/// <summary>Windows printer values validated before native print calls use them.</summary>
internal sealed record WindowsPrintSettings(
    short Orientation,
    short Color,
    short? Copies,
    short? Duplex,
    short? PaperSize,
    short? PaperWidth,
    short? PaperLength)
{
    internal static WindowsPrintSettings Resolve(
        PrintSettings? settings,
        IReadOnlyCollection<short> supportedPapers)
    {
        // Copies above 32767 cannot fit the short field; a null settings object or null Copies
        // skips this check.
        if (settings?.Copies is > short.MaxValue)
        {
            throw new ArgumentException(
                "The number of copies exceeds the Windows printer limit.");
        }

        var requestedPaper = settings?.PaperSize?.ToLowerInvariant() switch
        {
            "letter" => (short?)1, // DMPAPER_LETTER
            "a4" => (short?)9,     // DMPAPER_A4
            "a5" => (short?)11,    // DMPAPER_A5
            null => null,
            _ => throw new ArgumentException(
                "Unsupported paper size: " + settings.PaperSize)
        };

        short? customWidthMm = null;
        short? customHeightMm = null;
        // Letter has no fallback, so an unsupported Letter request throws; A4 and A5 fall back to
        // their metric size in tenths of a millimetre, so A4 becomes 2100 by 2970.
        if (requestedPaper is { } paperSize && !supportedPapers.Contains(paperSize))
        {
            (customWidthMm, customHeightMm) = paperSize switch
            {
                9 => ((short)2100, (short)2970),  // 210x297mm
                11 => ((short)1480, (short)2100), // 148x210mm
                _ => throw new ArgumentException(
                    "Printer does not support paper size: " + settings.PaperSize)
            };
            requestedPaper = 0;
        }

        // Copies of zero or less become null, as does a missing Duplex, which leaves those printer
        // values unset.
        return new WindowsPrintSettings(
            string.Equals(
                settings?.Orientation,
                "landscape",
                StringComparison.OrdinalIgnoreCase)
                ? (short)2 // DMORIENT_LANDSCAPE
                : (short)1, // DMORIENT_PORTRAIT
            string.Equals(
                settings?.ColorMode,
                "monochrome",
                StringComparison.OrdinalIgnoreCase)
                ? (short)1 // DMCOLOR_MONOCHROME
                : (short)2, // DMCOLOR_COLOR
            settings?.Copies is > 0 ? (short)settings.Copies.Value : null,
            settings?.Duplex is { } duplex
                ? duplex ? (short)2 : (short)1 // DMDUP_VERTICAL or _SIMPLEX
                : null,
            requestedPaper,
            customWidthMm,
            customHeightMm);
    }
}
