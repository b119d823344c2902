namespace XView.Core.Raster;

/// 캐시를 담는 폴더 — 만들고, 세고, 판단대로 지우는 세 가지만 한다.
/// 디스크의 실패는 예외가 아니라 결과로 돌려준다.
public sealed class RasterCacheStore
{
    private readonly string _folder;

    public RasterCacheStore(string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        _folder = folder;
    }

    public string PathFor(string fullPath, long length, DateTimeOffset lastWriteUtc) =>
        Path.Combine(_folder, RasterCacheKey.NameFor(fullPath, length, lastWriteUtc));

    /// 폴더가 있거나 만들어 냈으면 true — 실패할 수 있는 작업을 뭉개 준비됐다고 답하지 않는다.
    public bool Prepare()
    {
        try
        {
            // Succeeds without change when the folder already exists.
            Directory.CreateDirectory(_folder);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false; // 폴더에 쓸 권한이 없는 경우.
        }
    }

    // 남겨진 “.part” 파일은 시각으로 가른다 — 하루 넘게 지나 있으면 지운다.
    private void DiscardAbandonedParts(DateTimeOffset nowUtc)
    {
        try
        {
            var directory = new DirectoryInfo(_folder);
            if (!directory.Exists)
            {
                return;
            }
            foreach (var info in directory.EnumerateFiles("*.part"))
            {
                // Parts written within the last day may still be in progress, so only older ones
                // are deleted.
                if (nowUtc - new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero) <= TimeSpan.FromDays(1))
                {
                    continue;
                }
                try
                {
                    // An access error here escapes the inner catch and ends the whole pass through
                    // the outer handler.
                    info.Delete();
                }
                catch (IOException)
                {
                    // 뒤처리다 — 지우지 못하면 다음 정리 때 다시 본다.
                }
            }
        }
        catch (IOException)
        {
            // 폴더를 읽지 못하면 정리는 건너뛴다.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public static void Touch(string path)
    {
        try
        {
            // Uses the current clock, not a passed-in time, so a touched file counts as new even
            // in sweeps given another time.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow); // 몰아내기가 시각으로 가린다 — 꺼낸 캐시는 최근 이용으로 친다.
        }
        catch (IOException)
        {
            // 시각이 안 찍혀도 보여 주는 일은 그대로 되어야 한다.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// 폴더에 있는 캐시 파일 목록 — 캐시 이름 규칙에 맞지 않는 파일은 넣지 않는다.
    public IReadOnlyList<RasterCacheEntry> List()
    {
        var entries = new List<RasterCacheEntry>();
        try
        {
            var directory = new DirectoryInfo(_folder);
            if (!directory.Exists)
            {
                return entries;
            }
            // The wildcard only narrows the enumeration; IsCacheName still filters by exact
            // length.
            foreach (var info in directory.EnumerateFiles("*" + RasterCacheKey.Extension))
            {
                if (RasterCacheKey.IsCacheName(info.Name))
                {
                    entries.Add(new RasterCacheEntry(
                        info.Name,
                        info.Length,
                        new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)));
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return entries;
    }

    public RasterCacheSweep Clear()
    {
        var entries = List();
        var removed = 0;
        var freed = 0L;
        foreach (var entry in entries)
        {
            try
            {
                // A file can vanish between listing and deleting; File.Delete does not throw for a
                // missing file, so it is still counted as removed.
                File.Delete(Path.Combine(_folder, entry.Name));
                removed++;
                freed += entry.Bytes;
            }
            catch (IOException)
            {
                // 사용 중인 파일은 지우지 못한다 — 남은 파일은 다음 정리 때 다시 후보가 된다.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        // Chosen is every listed entry, so IsComplete is false whenever any delete failed.
        return new RasterCacheSweep(entries.Count, removed, freed);
    }

    public RasterCacheSweep Sweep(in RasterCacheLimits limits, DateTimeOffset nowUtc)
    {
        // Stale parts are handled first and are never counted in the returned sweep.
        DiscardAbandonedParts(nowUtc);
        // The listing's write times serve as last-use times, which is why Touch updates them.
        var victims = RasterCacheEviction.ChooseVictims(List(), limits, nowUtc);
        var removed = 0;
        var freed = 0L;
        foreach (var entry in victims)
        {
            try
            {
                File.Delete(Path.Combine(_folder, entry.Name));
                removed++;
                freed += entry.Bytes;
            }
            catch (IOException)
            {
                // 사용 중인 파일은 지우지 못한다 — 캐시를 지우지 못했다고 이미지를 닫지 않는다.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return new RasterCacheSweep(victims.Count, removed, freed);
    }
}

public readonly record struct RasterCacheSweep(int Chosen, int Removed, long BytesFreed)
{
    /// <summary>
    /// A sweep that chose nothing is complete.
    /// </summary>
    public bool IsComplete => Removed == Chosen;
}
