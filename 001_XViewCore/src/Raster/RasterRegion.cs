using XView.Abstractions;

namespace XView.Core.Raster;

/// <summary>
/// 한 해상도 레벨 안의 직사각 영역(픽셀). <see cref="RasterReadResult.Region"/>은 클램프 뒤의 *실제* 영역을 나른다
/// — 호출부가 실제 영역을 다시 계산하지 않게 한다.
/// </summary>
public readonly record struct RasterRegion(int X, int Y, int Width, int Height)
{
    /// <summary>레벨 전체의 영역.</summary>
    public static RasterRegion Whole(PageDimensions size) => new(0, 0, size.Width, size.Height);

    /// <summary>
    /// A zero-width or zero-height region is invalid, so an empty read cannot be requested.
    /// </summary>
    public bool IsValid => X >= 0 && Y >= 0 && Width > 0 && Height > 0;

    /// <summary>
    /// The width is widened to long first so that large levels do not overflow int.
    /// </summary>
    public long PixelCount => (long)Width * Height;

    /// <summary>
    /// The sums are done in long, so a large X plus Width cannot wrap past int.MaxValue and appear
    /// to fit.
    /// </summary>
    public bool IsWithin(PageDimensions size) =>
        IsValid && (long)X + Width <= size.Width && (long)Y + Height <= size.Height;

    /// <summary>
    /// This is an exact match and does not check IsValid, so a zero-sized region covers a
    /// zero-sized level.
    /// </summary>
    public bool CoversWhole(PageDimensions size) =>
        X == 0 && Y == 0 && Width == size.Width && Height == size.Height;

    public override string ToString() => $"{X},{Y} {Width}x{Height}";
}
