namespace XView.Core.Raster;

/// 화면 크기에서 레벨을 고르는 순수 판단.
///
/// `scale >= 1.0 ? 가장 정밀한 레벨 : 표시에 필요한 크기 이상인 레벨 중 화소가 가장 적은 레벨 (없으면 가장 정밀한 레벨)`.
/// 이 함수는 스스로 어느 것을 꺼내지 않는다.
///
/// 조건을 걸어 고르므로 목록에서의 위치는 아무 의미가 없다 — 정렬 방향에 기대지 않는다.
public static class RasterLevelChooser
{
    /// 쓸 수 있는 레벨을 못 골랐을 때 돌려주는 값.
    public const int NoLevel = -1;

    /// 뷰포트 쪽 — 가로세로 중 더 작은 배율로 맞춘다.
    public static int ChooseForViewport(RasterPyramid pyramid, int viewportWidth, int viewportHeight)
    {
        ArgumentNullException.ThrowIfNull(pyramid);
        // Any missing size or non-positive viewport gives NoLevel rather than a guess.
        if (pyramid.IsEmpty || !pyramid.FullSize.IsValid || viewportWidth <= 0 || viewportHeight <= 0)
        {
            return NoLevel;
        }
        // The smaller ratio fits the whole image; e.g. 20000×10000 in 1000×800 gives min(0.05,
        // 0.08) = 0.05.
        var scale = Math.Min(
            (double)viewportWidth / pyramid.FullSize.Width,
            (double)viewportHeight / pyramid.FullSize.Height);
        return ChooseForScale(pyramid, scale);
    }

    /// 배율 쪽 — 원본 화소 하나가 화면에서 몇 화소가 되느냐.
    public static int ChooseForScale(RasterPyramid pyramid, double scale)
    {
        ArgumentNullException.ThrowIfNull(pyramid);
        // The negated comparison also rejects NaN, which fails every comparison.
        if (pyramid.IsEmpty || !pyramid.FullSize.IsValid || !(scale > 0.0))
        {
            return NoLevel;
        }

        // Computed before the zoom branch so it is the fallback when no level is large enough.
        var finest = IndexOfFinest(pyramid);
        if (scale >= 1.0)
        {
            return finest; // 확대 — 가장 정밀한 레벨을 쓴다.
        }

        var needWidth = RequiredExtent(pyramid.FullSize.Width, scale);
        var needHeight = RequiredExtent(pyramid.FullSize.Height, scale);
        var best = finest;
        var bestCells = long.MaxValue;
        for (var i = 0; i < pyramid.Levels.Count; i++)
        {
            var level = pyramid.Levels[i];
            // A level must cover both axes; one that is big enough only in width is skipped.
            if (level.Size.Width >= needWidth && level.Size.Height >= needHeight)
            {
                var cells = (long)level.Size.Width * level.Size.Height;
                // Strict less-than keeps the earlier index when two qualifying levels have equal
                // area.
                if (cells < bestCells)
                {
                    bestCells = cells;
                    best = i;
                }
            }
        }
        return best;
    }

    private static int IndexOfFinest(RasterPyramid pyramid)
    {
        // If every level has zero area, index 0 is returned.
        var bestIndex = 0;
        var bestArea = 0L;
        for (var i = 0; i < pyramid.Levels.Count; i++)
        {
            var area = (long)pyramid.Levels[i].Size.Width * pyramid.Levels[i].Size.Height;
            if (area > bestArea)
            {
                bestArea = area;
                bestIndex = i;
            }
        }
        return bestIndex;
    }

    /// 화면이 필요로 하는 한 축의 길이 — 최소 1, 원본 길이를 넘지 않는다.
    private static int RequiredExtent(int full, double scale)
    {
        // Rounds up so the chosen level is never smaller than the screen needs; e.g. 20000 × 0.05
        // = 1000, and 999.2 becomes 1000.
        var extent = Math.Ceiling(full * scale);
        // Capped at the full length so rounding can never demand more than the finest level has.
        return extent < 1.0 ? 1 : (int)Math.Min(full, extent);
    }
}
