namespace XView.Core.Raster;

/// <summary>
/// 그림의 레벨 더미를 미리 구워 둘지 정한다.
/// </summary>
public static class RasterBakePlan
{
    /// <summary>
    /// 레벨 더미를 구울지.
    /// </summary>
    /// <param name="levels">그림의 레벨 — 비었으면 굽지 않는다.</param>
    /// <param name="canReadBands">코덱이 띠로 읽을 수 있으면 굽지 않는다.</param>
    /// <param name="hasStoredLevels">이미 저장된 레벨이 있으면 굽지 않는다.</param>
    /// <returns>구워야 하면 <c>true</c>.</returns>
    public static bool ShouldBake(RasterPyramid levels, bool canReadBands, bool hasStoredLevels)
    {
        ArgumentNullException.ThrowIfNull(levels);

        // The non-short-circuit | evaluates all three flags. The outcome is the same as with ||,
        // because these are plain booleans.
        if (levels.IsEmpty | canReadBands | hasStoredLevels)
        {
            return false;
        }

        // 띠로 읽지 못하는 1/1이 버퍼 하나에 들지 않을 때만 굽는다.
        return !FinestFitsInOneBuffer(levels);
    }

    /// <summary>1/1 레벨이 버퍼 하나에 드는지 — 1/1 레벨이 없으면 <c>true</c>.</summary>
    private static bool FinestFitsInOneBuffer(RasterPyramid levels)
    {
        foreach (RasterLevel level in levels.Levels)
        {
            if (level.Index == 0)
            {
                return level.FitsInOneBuffer;
            }
        }

        return true;
    }
}
