/*
 * Describes how an image splits into tiles or full-width horizontal strips, rounding column and
 * row counts up so partial edge blocks still count. Either factory returns the all-zero default on
 * any non-positive input, which IsKnown reports as unknown.
 */
namespace XView.Core.Raster;

/// 소스 하나의 타일/스트립이 놓인 격자.
///
/// 격자를 모르면 열과 행이 0이며, [IsKnown]이 그것을 알려 준다.
public readonly record struct RasterBlockGrid(
    bool IsTiled,
    int BlockWidth,
    int BlockHeight,
    int Columns,
    int Rows)
{
    public bool IsKnown => Columns > 0 && Rows > 0;
    /// <summary>
    /// Multiplies in long so that large grids do not overflow int.
    /// </summary>
    public long BlockCount => (long)Columns * Rows;

    public static RasterBlockGrid ForTiles(int width, int height, int tileWidth, int tileHeight)
    {
        if (width <= 0 || height <= 0 || tileWidth <= 0 || tileHeight <= 0)
        {
            return default;
        }
        return new RasterBlockGrid(
            IsTiled: true,
            BlockWidth: tileWidth,
            BlockHeight: tileHeight,
            Columns: CeilingDivide(width, tileWidth),
            Rows: CeilingDivide(height, tileHeight));
    }

    public static RasterBlockGrid ForStrips(int width, int height, int rowsPerStrip)
    {
        if (width <= 0 || height <= 0 || rowsPerStrip <= 0)
        {
            return default;
        }
        return new RasterBlockGrid(
            IsTiled: false,
            BlockWidth: width,
            BlockHeight: rowsPerStrip,
            Columns: 1,
            Rows: CeilingDivide(height, rowsPerStrip));
    }

    public override string ToString() => IsKnown
        ? $"{(IsTiled ? "tiles" : "strips")} {BlockWidth}x{BlockHeight} {Columns}x{Rows}={BlockCount}"
        : "(격자 없음)";

    /// <summary>
    /// Rounds up for positive inputs: a width of 1000 with 256-wide tiles gives 999/256+1 = 4
    /// columns.
    /// </summary>
    private static int CeilingDivide(int value, int divisor) => (value - 1) / divisor + 1;
}
