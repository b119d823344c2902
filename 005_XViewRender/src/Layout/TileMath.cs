using XView.Render.Backend;

namespace XView.Render.Layout;

/// <summary>
/// Decides how to split content that exceeds the backend's maximum image
/// dimension. The renderer draws the tiles; this only computes them, so it is
/// pure and testable without a device.
/// </summary>
public static class TileMath
{
    /// <summary>The most tiles the layout ever needs for one page.</summary>
    public const int MaxTiles = 64;

    /// <summary>
    /// How many tiles a <paramref name="width"/> × <paramref name="height"/>
    /// image needs at a maximum dimension of
    /// <paramref name="maxDimension"/>. Zero for an image that needs none.
    /// </summary>
    public static int TileCount(int width, int height, int maxDimension)
    {
        if (width <= 0 || height <= 0)
            return 0;

        // TileCount does not guard against a non-positive maxDimension the way ComputeTiles does,
        // so callers pass a positive value.
        int across = DivideUp(width, maxDimension);
        int down = DivideUp(height, maxDimension);
        return across * down;
    }

    /// <summary>
    /// Divides a <paramref name="width"/> × <paramref name="height"/> image
    /// into tiles, each no larger than <paramref name="maxDimension"/> on
    /// either axis, writing them row-major into
    /// <paramref name="destination"/>.
    /// <para>Tile sizes are equalized — each tile ⌈size/count⌉ on an axis, the
    /// last one taking the remainder — so no sliver is left along an edge: a
    /// 257-pixel side at a 256 ceiling gives tiles of 129 and 128, not 256
    /// and 1.</para>
    /// </summary>
    /// <returns>The number of tiles written.</returns>
    public static int ComputeTiles(
        int width,
        int height,
        int maxDimension,
        Span<TileRect> destination)
    {
        if (width <= 0 || height <= 0 || maxDimension <= 0 || destination.IsEmpty)
            return 0;

        int columns = DivideUp(width, maxDimension);
        int rows = DivideUp(height, maxDimension);
        // Sizes are spread evenly over the count first; 257 at 256 gives two columns of 129, and
        // the last column is clipped to 128.
        int tileWidth = DivideUp(width, columns);
        int tileHeight = DivideUp(height, rows);

        int count = 0;
        for (int row = 0; row < rows; row++)
        {
            int y = row * tileHeight;
            // The last row takes only the remainder, so the tiles cover the image exactly without
            // overrunning it.
            int h = Math.Min(tileHeight, height - y);
            // If the destination holds fewer than columns × rows slots, tiling stops once it fills
            // and the returned count is lower than TileCount.
            for (int column = 0; column < columns && count < destination.Length; column++)
            {
                int x = column * tileWidth;
                int w = Math.Min(tileWidth, width - x);
                destination[count++] = new TileRect(x, y, w, h);
            }
        }

        return count;
    }

    /// <summary>
    /// The division rounds up for positive values, for example 257 / 256 gives 2 and 256 / 256
    /// gives 1; it needs value ≥ 1, which the callers guarantee.
    /// </summary>
    private static int DivideUp(int value, int divisor) => ((value - 1) / divisor) + 1;
}
