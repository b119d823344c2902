namespace XView.Core.Pipeline;

/// <summary>
/// <b>시간 붕괴</b>하는 표본 분포 — 지수로 과거를 잊는 EMA 를 평균 하나 대신 <b>분포로</b> 낸 것.
/// </summary>
/// <remarks>
/// 버킷은 log₂ 간격이고, 분위수는 해당 버킷의 상한으로 낸다.
/// </remarks>
internal sealed class DecayingHistogram
{
    /// <summary>버킷 수.</summary>
    internal const int BucketCount = 32;

    /// <summary>첫 버킷의 상한: 0.25ms.</summary>
    private const double FirstBucketMs = 0.25;

    private readonly double[] _weights = new double[BucketCount];
    private readonly double _windowSeconds;

    private double _weightSum;
    private double _valueSum;
    private long _lastTimestamp;

    /// <param name="window">가중치가 1/e 로 줄어드는 시간.</param>
    internal DecayingHistogram(TimeSpan window)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(window, TimeSpan.Zero);
        _windowSeconds = window.TotalSeconds;
    }

    /// <summary>붕괴한 표본 가중치의 합.</summary>
    internal double Weight => _weightSum;

    /// <summary>가중 평균(ms). 표본이 없으면 0.</summary>
    internal double Mean => _weightSum > 0 ? _valueSum / _weightSum : 0;

    /// <summary>표본 하나를 더한다.</summary>
    /// <param name="valueMs">값(ms). 음수는 0 으로 본다.</param>
    /// <param name="timestamp">지금 시각.</param>
    /// <param name="frequency"><paramref name="timestamp"/> 의 초당 틱 수.</param>
    internal void Add(double valueMs, long timestamp, long frequency)
    {
        Decay(timestamp, frequency);

        var clamped = Math.Max(0, valueMs);
        // Each sample has weight 1 when added; decay happens first, so older samples shrink before
        // the new one counts.
        _weights[BucketOf(clamped)] += 1;
        _weightSum += 1;
        _valueSum += clamped;
    }

    /// <summary>지금 시각의 평균과 분위수를 낸다.</summary>
    /// <param name="quantile">0~1 의 분위.</param>
    /// <param name="timestamp">지금 시각.</param>
    /// <param name="frequency"><paramref name="timestamp"/> 의 초당 틱 수.</param>
    internal StageCost Snapshot(double quantile, long timestamp, long frequency)
    {
        Decay(timestamp, frequency);

        // When the total weight is zero, the snapshot is StageCost.Unknown rather than a zero
        // cost.
        return _weightSum > 0
            ? new StageCost(Mean, Quantile(quantile))
            : StageCost.Unknown;
    }

    /// <summary>모든 표본을 지운다.</summary>
    internal void Clear()
    {
        Array.Clear(_weights);
        _weightSum = 0;
        // _lastTimestamp is not reset, so decay after Clear keeps measuring from the previous
        // sample.
        _valueSum = 0;
    }

    /// <summary>값(ms) → 버킷 번호(log₂).</summary>
    internal static int BucketOf(double valueMs)
    {
        if (valueMs <= FirstBucketMs) return 0;
        // For example, 3 ms / 0.25 = 12, log₂ = 3.58, rounded up to bucket 4 with an upper bound
        // of 4 ms. Anything above 0.25 × 2³¹ ms falls into the last bucket.
        return Math.Clamp((int)Math.Ceiling(Math.Log2(valueMs / FirstBucketMs)), 0, BucketCount - 1);
    }

    /// <summary>버킷의 상한(ms).</summary>
    internal static double UpperBoundOf(int bucket) =>
        FirstBucketMs * Math.Pow(2, bucket);

    private double Quantile(double quantile)
    {
        var target = _weightSum * Math.Clamp(quantile, 0, 1);
        var cumulative = 0d;
        for (var index = 0; index < BucketCount; index++)
        {
            cumulative += _weights[index];
            // This returns the upper bound of the bucket where the cumulative weight first reaches
            // the target, so the result is rounded up to a power-of-two bound.
            if (cumulative >= target) return UpperBoundOf(index);
        }
        for (var index = BucketCount - 1; index > 0; index--)
            if (_weights[index] > 0) return UpperBoundOf(index);
        return UpperBoundOf(0);
    }

    /// <summary>지난 시각 이후 흐른 시간만큼 가중치를 붕괴시킨다.</summary>
    private void Decay(long timestamp, long frequency)
    {
        // 첫 호출이거나 시계를 모르면 시각만 적어 둔다.
        if (_lastTimestamp == 0 || frequency <= 0)
        {
            _lastTimestamp = timestamp;
            return;
        }

        var elapsed = timestamp - _lastTimestamp;
        // An equal or earlier timestamp leaves the weights unchanged and does not move
        // _lastTimestamp back.
        if (elapsed <= 0) return;
        _lastTimestamp = timestamp;

        // For example, 1 s elapsed with a 2 s window gives e^-0.5 ≈ 0.61.
        var factor = Math.Exp(-((double)elapsed / frequency) / _windowSeconds);
        // A very short interval can round the factor to exactly 1, in which case the multiply is
        // skipped.
        if (factor >= 1) return;

        for (var index = 0; index < BucketCount; index++)
            _weights[index] *= factor;

        // Scaling the weight and value sums by the same factor leaves Mean unchanged; only new
        // samples shift it.
        _weightSum *= factor;
        _valueSum *= factor;
    }
}
