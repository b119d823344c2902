namespace XView.Core.Caching;

/// <summary>
/// <see cref="PixelCache"/>의 관측 지점. 동작이 아니라 <b>센다</b> — 어떤 이벤트가 일어났는가.
/// </summary>
/// <remarks>
/// <para>여기에 모이는 것은 히트·미스·축출·축소 재분류의 횟수와 바이트다.</para>
/// <para>별도의 뮤텍스를 두지 않고 <see cref="Interlocked"/>로만 센다.</para>
/// </remarks>
internal sealed class PixelCacheCounters
{
    /// <summary>
    /// Source of timestamps for the statistics window; the constructor rejects null, so it is never
    /// null here.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>창 시작 시각. <see cref="Snapshot"/>만 읽는다.</summary>
    private long _windowStart;

    // 단조 증가 카운터. 히트는 제공한 단별로 나눠 센다.
    private long _fullTierHits, _halfTierHits, _quarterTierHits, _eighthTierHits, _degradedHits;

    /// <summary>
    /// Every visible miss is also counted in _misses, so _visibleMisses never exceeds _misses
    /// outside a Reset race.
    /// </summary>
    private long _misses, _visibleMisses;

    /// <summary>
    /// Never-leased evictions are a subset of _entriesEvicted; NeverLeasedRatio relies on that to
    /// stay within 0 to 1.
    /// </summary>
    private long _entriesEvicted, _entriesEvictedNeverLeased, _bytesEvicted;

    /// <summary>축소 세대로 재분류된 항목. <b>쫓겨난 것이 아니다</b> — 탈락 계수에 들어가지 않는다.</summary>
    private long _entriesDemoted, _bytesReclaimedByDemotion;

    internal PixelCacheCounters(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);

        _time = time;
        // The first window opens at construction, so the first snapshot covers time since the
        // counters were created.
        _windowStart = time.GetTimestamp();
    }

    // ------------------------------------------------------------------ 관측 지점

    /// <summary>
    /// 히트 한 건. <paramref name="isFullQuality"/>가 false면 품질이 낮은 히트로도 센다.
    /// </summary>
    internal void RecordHit(ScaleTier servedTier, bool isFullQuality)
    {
        // Any tier other than Full, Half or Quarter lands in the eighth bucket, including
        // undefined enum values, so TotalHits always counts every hit.
        switch (servedTier)
        {
            case ScaleTier.Half:
                Interlocked.Increment(ref _halfTierHits);
                break;
            case ScaleTier.Quarter:
                Interlocked.Increment(ref _quarterTierHits);
                break;
            case ScaleTier.Full:
                Interlocked.Increment(ref _fullTierHits);
                break;
            default:
                Interlocked.Increment(ref _eighthTierHits);
                break;
        }

        // A degraded hit is counted twice, once in its tier and once here; FullQualityHitRate
        // subtracts it back out.
        if (!isFullQuality)
        {
            Interlocked.Increment(ref _degradedHits);
        }
    }

    /// <summary>미스 한 건. <paramref name="intent"/>가 <see cref="LeaseIntent.Visible"/>이면 <b>보이는 미스</b>로도 센다.</summary>
    internal void RecordMiss(LeaseIntent intent)
    {
        Interlocked.Increment(ref _misses);
        if (intent == LeaseIntent.Visible)
        {
            Interlocked.Increment(ref _visibleMisses);
        }
    }

    /// <summary>탈락(축출) 한 건. <paramref name="bytes"/>는 되찾은 바이트다.</summary>
    internal void RecordEviction(long bytes, bool everLeased)
    {
        Interlocked.Increment(ref _entriesEvicted);
        // The byte total has no guard against a negative argument, so callers must pass the
        // reclaimed size as a non-negative number.
        Interlocked.Add(ref _bytesEvicted, bytes);

        if (!everLeased)
        {
            Interlocked.Increment(ref _entriesEvictedNeverLeased);
        }
    }

    /// <summary>
    /// 축소 세대로의 재분류 한 건. <paramref name="reclaimedBytes"/>는 되찾은 몫이고, 축출로 세지 않는다.
    /// </summary>
    internal void RecordDemotion(long reclaimedBytes)
    {
        // Demotions stay out of the eviction counters because a demoted entry remains in the table
        // at a cheaper tier.
        Interlocked.Increment(ref _entriesDemoted);
        Interlocked.Add(ref _bytesReclaimedByDemotion, reclaimedBytes);
    }

    // ------------------------------------------------------------------ 스냅샷

    /// <summary>현재 카운터와 주어진 상주량·예산으로 시계열의 한 점을 만든다.</summary>
    internal PixelCacheStats Snapshot(long bytesResident, long byteBudget, long reducedBytesResident, long reducedByteBudget)
    {
        long frequency = _time.TimestampFrequency;
        // Each field is read separately, so a snapshot taken during concurrent recording or a
        // Reset can mix old and new values.
        long elapsed = _time.GetTimestamp() - Interlocked.Read(ref _windowStart);
        // A non-positive frequency or elapsed time yields 0 seconds, which the per-second rates
        // treat as no rate. For example, 3,000,000 ticks at 1,000,000 per second gives 3.0
        // seconds.
        double seconds = frequency <= 0 || elapsed <= 0 ? 0 : elapsed / (double)frequency;

        return new PixelCacheStats(
            FullTierHits: Interlocked.Read(ref _fullTierHits),
            HalfTierHits: Interlocked.Read(ref _halfTierHits),
            QuarterTierHits: Interlocked.Read(ref _quarterTierHits),
            EighthTierHits: Interlocked.Read(ref _eighthTierHits),
            DegradedHits: Interlocked.Read(ref _degradedHits),
            Misses: Interlocked.Read(ref _misses),
            VisibleMisses: Interlocked.Read(ref _visibleMisses),
            EntriesEvicted: Interlocked.Read(ref _entriesEvicted),
            EntriesEvictedNeverLeased: Interlocked.Read(ref _entriesEvictedNeverLeased),
            BytesEvicted: Interlocked.Read(ref _bytesEvicted),
            EntriesDemoted: Interlocked.Read(ref _entriesDemoted),
            BytesReclaimedByDemotion: Interlocked.Read(ref _bytesReclaimedByDemotion),
            BytesResident: bytesResident,
            ByteBudget: byteBudget,
            ReducedBytesResident: reducedBytesResident,
            ReducedByteBudget: reducedByteBudget,
            WindowSeconds: seconds);
    }

    /// <summary>
    /// 카운터를 0으로 되돌리고 창을 새로 시작한다 — <b>시계열의 경계</b>를 긋는다.
    /// </summary>
    internal void Reset()
    {
        // Each counter is zeroed on its own, so increments racing with Reset can land on either
        // side of the boundary.
        Interlocked.Exchange(ref _fullTierHits, 0);
        Interlocked.Exchange(ref _halfTierHits, 0);
        Interlocked.Exchange(ref _quarterTierHits, 0);
        Interlocked.Exchange(ref _eighthTierHits, 0);
        Interlocked.Exchange(ref _degradedHits, 0);
        Interlocked.Exchange(ref _misses, 0);
        Interlocked.Exchange(ref _visibleMisses, 0);
        Interlocked.Exchange(ref _entriesEvicted, 0);
        Interlocked.Exchange(ref _entriesEvictedNeverLeased, 0);
        Interlocked.Exchange(ref _bytesEvicted, 0);
        Interlocked.Exchange(ref _entriesDemoted, 0);
        Interlocked.Exchange(ref _bytesReclaimedByDemotion, 0);

        // 창 시작도 경계와 함께 새로 잡는다.
        Interlocked.Exchange(ref _windowStart, _time.GetTimestamp());
    }
}
