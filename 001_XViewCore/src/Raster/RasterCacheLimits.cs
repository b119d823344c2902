namespace XView.Core.Raster;

/// 캐시가 지켜야 하는 한도 — 전체 크기와 파일 하나의 나이.
public readonly record struct RasterCacheLimits(long MaxTotalBytes, TimeSpan MaxAge)
{
    /// <summary>
    /// 3 GiB in bytes, i.e. 3 × 1024³ = 3,221,225,472, with a 30-day age limit.
    /// </summary>
    public static RasterCacheLimits Default => new(3L * 1024 * 1024 * 1024, TimeSpan.FromDays(30));

    /// <summary>
    /// Eviction treats invalid limits as "delete nothing" rather than "delete everything".
    /// </summary>
    public bool IsValid => MaxTotalBytes > 0 && MaxAge > TimeSpan.Zero;
}
