using XView.Abstractions;

namespace XView.Core.Raster;

/// <summary>
/// 원본 페이지를 줄여 가진 같은 페이지의 해상도 레벨들 — 한 장의 여러 표현이지 *별개 세션* 이 아니다.
/// </summary>
public sealed class RasterPyramid
{
    private readonly RasterLevel[] _levels;

    public RasterPyramid(PageDimensions fullSize, IReadOnlyList<RasterLevel> levels)
    {
        ArgumentNullException.ThrowIfNull(levels);

        FullSize = fullSize;
        // The levels are copied, so later changes to the caller's list do not reach this pyramid.
        _levels = [.. levels];
    }

    /// <summary>빈 표현 — 디코더 경로의 기본값(축소 표현이 따로 없는 축).</summary>
    private RasterPyramid()
    {
        FullSize = default;
        _levels = [];
    }

    public PageDimensions FullSize { get; }

    public int Count => _levels.Length;

    public bool IsEmpty => _levels.Length == 0;

    public IReadOnlyList<RasterLevel> Levels => _levels;

    public bool TryGet(int index, out RasterLevel level)
    {
        // The unsigned cast rejects negative indexes and indexes past the end with one comparison.
        if ((uint)index >= (uint)_levels.Length)
        {
            level = default;
            return false;
        }

        level = _levels[index];
        return true;
    }

    public static RasterPyramid Empty { get; } = new();
}
