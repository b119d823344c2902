/*
 * Decides from one directory's tags whether a TIFF takes the tile route or the strip route, or is
 * refused, and which reason a refusal carries.
 */
using BitMiracle.LibTiff.Classic;

namespace XView.Core.Raster;

public static class RecompressPlan
{
    /// <summary>
    /// Tile sides must be a multiple of this many pixels.
    /// </summary>
    private const int TileMultiple = 16;
    /// <summary>
    /// Cap on a strip's raw size, 512 MiB.
    /// </summary>
    private const long MaxStripBytes = 512L * 1024 * 1024;

    public static RecompressRoute Choose(in RecompressShape shape, out RecompressRefusal refusal)
    {
        if (shape.Width <= 0 || shape.Height <= 0)
        {
            refusal = RecompressRefusal.Unreadable;
            return RecompressRoute.Refused;
        }
        // Only 8-bit, contiguous pixels with 3 or 4 samples pass.
        bool unsupportedPixels = shape.BitsPerSample != 8 || !shape.IsContiguous
            || shape.SamplesPerPixel is not (3 or 4);
        if (unsupportedPixels)
        {
            refusal = RecompressRefusal.UnsupportedPixels;
            return RecompressRoute.Refused;
        }
        if (shape.IsTiled)
        {
            // Decide repeats the size and pixel checks and adds the tile-geometry rules.
            refusal = Decide(shape);
            return refusal == RecompressRefusal.None ? RecompressRoute.Tiles : RecompressRoute.Refused;
        }
        return ChooseStrips(shape, out refusal);
    }

    private static RecompressRoute ChooseStrips(in RecompressShape shape, out RecompressRefusal refusal)
    {
        if (shape.RowsPerStrip <= 0 || shape.StripCount <= 0)
        {
            refusal = RecompressRefusal.Unreadable;
            return RecompressRoute.Refused;
        }
        // Any single strip whose raw bytes exceed the 512 MB cap is refused by this path.
        if (shape.StripBytes > MaxStripBytes)
        {
            refusal = RecompressRefusal.OversizedStrips;
            return RecompressRoute.Refused;
        }
        refusal = RecompressRefusal.None;
        return RecompressRoute.Strips;
    }

    /// 이 디렉터리를 재압축 가능한 형식인지 판정합니다.
    public static RecompressRefusal Decide(in RecompressShape shape)
    {
        if (shape.Width <= 0 || shape.Height <= 0)
        {
            return RecompressRefusal.Unreadable;
        }
        if (!shape.IsTiled)
        {
            return RecompressRefusal.NotTiled;
        }
        // Tiles must be square with a side that is a positive multiple of 16, so 240 and 256 pass
        // while 200 fails.
        if (shape.TileWidth <= 0 || shape.TileWidth != shape.TileHeight || shape.TileWidth % TileMultiple != 0)
        {
            return RecompressRefusal.UnsupportedTiles;
        }
        if (shape.BitsPerSample != 8 || !shape.IsContiguous || shape.SamplesPerPixel is not (3 or 4))
        {
            return RecompressRefusal.UnsupportedPixels;
        }
        return RecompressRefusal.None;
    }
}
