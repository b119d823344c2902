namespace XView.Core.Caching;

/// <summary>
/// <see cref="PixelCache"/>가 창에 모은 수치의 한 점.
/// </summary>
/// <remarks>
/// <para>히트는 제공한 단별로 나뉘고, 품질이 낮은 히트는 <see cref="DegradedHits"/>에 따로 센다.</para>
/// <para><see cref="EntriesEvictedNeverLeased"/>는 대출된 적 없이 축출된 항목의 수다.</para>
/// <para>축출과 축소 세대로의 재분류는 따로 센다 — 재분류된 항목은 표에 남는다.</para>
/// </remarks>
internal readonly record struct PixelCacheStats(
    long FullTierHits,
    long HalfTierHits,
    long QuarterTierHits,
    long EighthTierHits,
    long DegradedHits,
    long Misses,
    long VisibleMisses,
    long EntriesEvicted,
    long EntriesEvictedNeverLeased,
    long BytesEvicted,
    long EntriesDemoted,
    long BytesReclaimedByDemotion,
    long BytesResident,
    long ByteBudget,
    long ReducedBytesResident,
    long ReducedByteBudget,
    double WindowSeconds)
{
    /// <summary>단별 히트의 합.</summary>
    internal long TotalHits =>
        FullTierHits + HalfTierHits + QuarterTierHits + EighthTierHits;

    /// <summary>
    /// 히트 비율(0~1). 품질이 낮은 히트도 포함한다 — 그것을 뺀 값은 <see cref="FullQualityHitRate"/>다.
    /// </summary>
    internal double HitRate
    {
        get
        {
            // Degraded hits are already inside TotalHits and are not added again. For example, 30
            // hits and 10 misses give 0.75.
            var looked = TotalHits + Misses;
            // With no lookups the rate is 0 rather than NaN from dividing by zero.
            return looked > 0 ? TotalHits / (double)looked : 0;
        }
    }

    /// <summary>
    /// 품질이 낮은 히트를 뺀 적중률(0~1).
    /// </summary>
    internal double FullQualityHitRate
    {
        get
        {
            var looked = TotalHits + Misses;
            // Continuing that example, 6 degraded hits give (30 − 6) / 40 = 0.6, never above
            // HitRate.
            return looked > 0 ? (TotalHits - DegradedHits) / (double)looked : 0;
        }
    }

    /// <summary>창 동안의 초당 축출 바이트.</summary>
    internal double BytesEvictedPerSecond =>
        WindowSeconds > 0 ? BytesEvicted / WindowSeconds : 0;

    /// <summary>축출 중 대출된 적 없는 비율(0~1). 축출이 없으면 0.</summary>
    internal double NeverLeasedRatio =>
        EntriesEvicted > 0 ? EntriesEvictedNeverLeased / (double)EntriesEvicted : 0;

    /// <summary>단별 히트 수.</summary>
    internal long HitsOf(ScaleTier tier) => tier switch
    {
        ScaleTier.Half => HalfTierHits,
        ScaleTier.Quarter => QuarterTierHits,
        ScaleTier.Full => FullTierHits,
        _ => EighthTierHits
    };
}
