namespace XView.Core.Raster;

/// <summary>
/// 래스터 읽기의 병렬도 계획. worker 는 밴드 단위로 나뉘므로 밴드 수를 넘지 않는다.
/// </summary>
public readonly record struct RasterReadConcurrency(int MaxWorkers, long MinParallelBytes)
{
    /// <summary>worker 들의 블록 버퍼 합이 이 양(MiB)을 넘지 않도록 worker 수를 줄인다 — 블록이 매우 큰 TIFF 를 방어.</summary>
    private const long MaxBlockMebibytes = 32;

    /// <summary>
    /// 기본 — 프로세서 수를 넘지 않는 최대 worker 8개, 출력이 1MiB 이상일 때만 병렬화한다.
    /// </summary>
    public static RasterReadConcurrency Default => new(MaxWorkers: 8, MinParallelBytes: 1024 * 1024);

    /// <summary>병렬도 억제 — 회귀 검사와 직렬 비교 측정의 기준.</summary>
    public static RasterReadConcurrency Serial => new(MaxWorkers: 1, MinParallelBytes: long.MaxValue);

    /// <summary>
    /// 읽기 한 건의 worker 수 — 1 이면 직렬 경로 그대로다. 밴드 수·블록 버퍼 한도·프로세서 수를 넘지 않는다.
    /// </summary>
    public int WorkerCountFor(long outputBytes, int bandCount, long blockBytes)
    {
        // A single band cannot be split, and output below MinParallelBytes stays serial; Serial's
        // long.MaxValue threshold turns parallel reads off.
        if (MaxWorkers <= 1 || bandCount <= 1 || outputBytes < MinParallelBytes)
        {
            return 1;
        }

        // With a 32 MiB budget, 8 MiB blocks allow 4 workers. A block larger than the budget still
        // allows 1, and a block size of zero or less sets no memory limit.
        var memoryBound = blockBytes <= 0 ? MaxWorkers : (int)Math.Min(MaxWorkers, Math.Max(1L, MaxBlockMebibytes * 1024 * 1024 / blockBytes));

        // The smallest of the four limits wins; for example, 8 max, 16 processors, 3 bands and a
        // memory limit of 4 gives 3.
        var count = Math.Min(Math.Min(MaxWorkers, Environment.ProcessorCount), Math.Min(bandCount, memoryBound));

        return Math.Max(1, count);
    }
}
