/*
 * Builds a drawing rectangle that spans the whole physical printer page, and rejects non-positive
 * sizes or negative offsets.
 */
namespace ZenroRex.Services;

/// <summary>A rectangle on a native GDI printer page.</summary>
internal readonly record struct PrintRectangle(int X, int Y, int Width, int Height)
{
    internal static PrintRectangle FullPage(
        int physicalWidth,
        int physicalHeight,
        int offsetX,
        int offsetY)
    {
        if (
            physicalWidth <= 0 ||
            physicalHeight <= 0 ||
            offsetX < 0 ||
            offsetY < 0)
        {
            throw new InvalidOperationException(
                "Windows returned invalid printer page geometry.");
        }

        // Negating the offsets moves the origin back to the sheet's physical corner; for example,
        // offsets 100 and 50 give X -100 and Y -50.
        return new PrintRectangle(-offsetX, -offsetY, physicalWidth, physicalHeight);
    }
}
