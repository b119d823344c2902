using System.Globalization;
using System.Runtime.InteropServices;

namespace XView.Render.Backend;

/// <summary>Rectangle in tile-local pixel coordinates, independent of the native image handle.</summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct TileRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Four bytes per pixel; widened to long so large tiles cannot overflow int, e.g. 40000x20000
    /// gives 3,200,000,000.
    /// </summary>
    public long ByteLength => (long)Width * Height * 4L;

    /// <summary>
    /// Both sides must be positive; zero-area tiles are not valid.
    /// </summary>
    public bool IsValid => Width > 0 && Height > 0;

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"({X},{Y} {Width}x{Height})");
}
