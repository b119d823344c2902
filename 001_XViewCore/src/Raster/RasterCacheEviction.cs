/*
 * Picks cache entries to delete in two passes: every entry older than the age limit is chosen,
 * then, if the rest still exceed the byte limit, the least recently used survivors are added until
 * the total fits.
 */
namespace XView.Core.Raster;

/// 지울 캐시 파일을 고르는 순수 판단.
///
/// 한도보다 오래된 파일은 모두 고르고, 남은 파일이 크기 한도를 넘으면 가장 오래 쓰이지 않은 것부터 더 고른다.
public static class RasterCacheEviction
{
    public static IReadOnlyList<RasterCacheEntry> ChooseVictims(
        IReadOnlyList<RasterCacheEntry> entries,
        in RasterCacheLimits limits,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count == 0 || !limits.IsValid)
        {
            return Array.Empty<RasterCacheEntry>();
        }

        var victims = new List<RasterCacheEntry>();
        var survivors = new List<RasterCacheEntry>();
        var total = 0L;
        foreach (var entry in entries)
        {
            if (nowUtc - entry.LastUsedUtc > limits.MaxAge)
            {
                victims.Add(entry);
            }
            else
            {
                survivors.Add(entry);
                total += entry.Bytes;
            }
        }

        if (total <= limits.MaxTotalBytes)
        {
            return victims;
        }

        // Oldest first: survivors of 2, 3 and 1 GB against a 3 GB limit lose 2 (leaving 4), then 3
        // (leaving 1).
        survivors.Sort((left, right) => left.LastUsedUtc.CompareTo(right.LastUsedUtc));
        foreach (var entry in survivors)
        {
            if (total <= limits.MaxTotalBytes)
            {
                break;
            }
            victims.Add(entry);
            total -= entry.Bytes;
        }
        return victims;
    }
}
