namespace XView.Core.Raster;

/// <summary>
/// Band and column sampling for strip-backed sources.
/// </summary>
internal static class RecompressStripSample
{
    /// <summary>Rows in one sampled super-band.</summary>
    public const int SuperBandRows = 512;

    /// <summary>Super-bands sampled per image.</summary>
    public const int BandCount = 8;

    /// <summary>Tile columns sampled in each band.</summary>
    public const int ColumnsPerBand = 6;

    /// <summary>
    /// Zero means no image is small enough for every band to be measured.
    /// </summary>
    public const int WholeBelow = 0;

    /// <summary>
    /// Folds per-strip byte sizes into <paramref name="bandRows"/>-row bands: each strip
    /// spreads its bytes evenly over the rows it covers.
    /// </summary>
    public static long[] BandBytes(ReadOnlySpan<long> stripBytes, int rowsPerStrip, int height, int bandRows)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rowsPerStrip);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bandRows);
        // Ceiling division: 1000 rows at 512 give 2 bands; zero height gives none.
        var bandCount = height > 0 ? (height - 1) / bandRows + 1 : 0;
        var bands = new long[bandCount];
        for (var strip = 0; strip < stripBytes.Length; strip++)
        {
            var top = strip * rowsPerStrip;
            var rows = Math.Min(rowsPerStrip, height - top);
            // Stops at the first strip lying wholly below the image; extra strip entries are
            // ignored.
            if (rows <= 0) break;
            for (var row = top; row < top + rows; row++)
                bands[Math.Min(bandCount - 1, row / bandRows)] += stripBytes[strip] / rows;
        }
        return bands;
    }

    /// <summary>
    /// Distinct, ascending columns stepping the actual extent at `columns / want`,
    /// phase-seeded inside the first step.
    /// </summary>
    /// <remarks>Zero or negative extents return no columns.</remarks>
    public static int[] Columns(int columns, int want, double phase)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(want);
        if (columns <= 0) return [];
        if (columns <= want)
            return Enumerable.Range(0, columns).ToArray();
        var step = (double)columns / want;
        // Phase is clamped below 1 so the first pick stays within the first step.
        var value = Math.Clamp(phase, 0.0, 0.999) * step;
        var picks = new int[want];
        var used = 0;
        var last = -1;
        for (var pick = 0; pick < want; pick++)
        {
            // Truncation can map two picks to one column; duplicates are skipped, so fewer than
            // want may come back.
            var x = Math.Min(columns - 1, (int)(value + pick * step));
            if (x <= last) continue;
            last = x;
            picks[used++] = x;
        }
        return used == want ? picks : picks[..used];
    }
}
