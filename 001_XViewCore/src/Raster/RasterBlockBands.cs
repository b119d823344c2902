namespace XView.Core.Raster;

/// <summary>
/// 가져올 줄 번호를 칸 높이 단위로 묶는다 — 같은 칸에 드는 줄은 한 묶음이 되어
/// 칸 하나를 한 번에 읽는다.
/// </summary>
internal static class RasterBlockBands
{
    /// <param name="rows">가져올 줄 번호 — 오름차순으로 온다.</param>
    /// <param name="blockHeight">칸의 키</param>
    internal static RasterBand[] Split(ReadOnlySpan<int> rows, int blockHeight)
    {
        if (rows.Length == 0 || blockHeight <= 0)
        {
            return Array.Empty<RasterBand>();
        }

        var bands = new List<RasterBand>(EstimateCount(rows, blockHeight));

        for (int start = 0; start < rows.Length;)
        {
            // 줄이 든 칸의 첫 줄.
            int top = rows[start] / blockHeight * blockHeight;

            int end = start;
            // This depends on rows being ascending. An out-of-order row would end the group early
            // and start a new one at an earlier top.
            while (end < rows.Length && rows[end] < top + blockHeight)
            {
                end++;
            }

            bands.Add(new RasterBand(start, end, top));
            start = end;
        }

        return bands.ToArray();
    }

    /// <summary>묶음 목록의 첫 용량 — 칸이 모일 때마다 새로 늘리지 않게 잡는다.</summary>
    private static int EstimateCount(ReadOnlySpan<int> rows, int blockHeight)
    {
        int spread = rows[^1] - rows[0] + 1;
        // For example, rows 0..1000 with height 256 give 1001 / 256 + 2 = 5. Capping at the row
        // count avoids over-allocating for a few rows spread far apart.
        return Math.Min(rows.Length, spread / blockHeight + 2);
    }
}

/// <summary>
/// 칸 하나에 드는 줄 묶음 — 줄 목록의 [<c>RowFrom</c>, <c>RowTo</c>) 범위와 그 칸의 첫 줄.
/// </summary>
internal readonly record struct RasterBand(int RowFrom, int RowTo, int BlockTop);
