using XView.Abstractions;

namespace XView.Core.Caching;

/// <summary>
/// 축소 세대의 담금질기 — 원판을 <see cref="BoxDownsampler"/>에 통과시켜 더 싼 세대로 다시 담는다.
/// </summary>
/// <remarks>
/// <para>맡은 일은 고정 크기의 원형 대기열에 쌓이고, 대기분과 축소 세대 상주량의 합이 예산 이하일 때만 받는다.</para>
/// </remarks>
internal sealed class PixelDemoter
{
    /// <summary>
    /// 축소 배율 — 한 변을 이 값으로 나눈다.
    /// </summary>
    internal const int Factor = 4;

    /// <summary>
    /// Shift applied by callers to the byte budget; it is not used in this class.
    /// </summary>
    internal const int BudgetShift = 3;

    private readonly IBufferPool _pool;
    private readonly PendingDemotion[] _pending;
    private readonly Lock _gate = new();

    private int _head;
    private int _count;
    private long _pendingBytes;

    internal PixelDemoter(IBufferPool pool, long byteBudget, int queueCapacity = 32)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentOutOfRangeException.ThrowIfNegative(byteBudget);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(queueCapacity);

        _pool = pool;
        ByteBudget = byteBudget;
        _pending = new PendingDemotion[queueCapacity];
    }

    /// <summary>대기분과 축소 세대 상주량이 함께 넘지 않을 예산.</summary>
    internal long ByteBudget { get; }

    /// <summary>맡은 일의 개수.</summary>
    internal int PendingCount
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _count;
            }
        }
    }

    /// <summary>맡은 일의 축소본 바이트 합.</summary>
    internal long PendingBytes
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _pendingBytes;
            }
        }
    }

    /// <summary>
    /// 축소 세대 단을 만들 수 있는지. 단을 <see cref="Factor"/>로 나눈 값이 0이면 false다.
    /// </summary>
    internal static bool TryReducedTier(ScaleTier tier, out ScaleTier reduced)
    {
        // The tier's integer value divided by Factor picks the reduced tier, so any tier whose
        // value is below 4 has no reduced tier.
        var numerator = (int)tier / Factor;
        reduced = (ScaleTier)numerator;
        return numerator > 0;
    }

    /// <summary>
    /// 축소 세대 항목의 정보 — 배율의 분모에 <see cref="Factor"/>를 곱한다.
    /// </summary>
    internal static PixelEntryInfo ReduceInfo(in PixelEntryInfo info)
    {
        // Only the denominator changes. For example, a scale of 1/2 becomes 1/8, and the other
        // fields are copied unchanged.
        return info with { Scale = new ScaleFactor(info.Scale.Numerator, info.Scale.Denominator * Factor) };
    }

    /// <summary>
    /// 원판을 축소 대기열에 맡긴다. 더 낮은 단이 없거나, 축소본이 원판보다 작지 않거나,
    /// 대기열이 가득 찼거나, 예산을 넘으면 거절한다.
    /// </summary>
    internal bool TryEnqueue(in PixelKey key, PixelBuffer source, in PixelEntryInfo info, bool everLeased,
        long reducedBytesResident, out long reclaimedBytes)
    {
        ArgumentNullException.ThrowIfNull(source);

        reclaimedBytes = 0;

        if (!TryReducedTier(key.Tier, out var reducedTier))
        {
            return false;
        }

        var reducedBytes = BoxDownsampler.ReducedByteLength(source.Width, source.Height, Factor);
        // Demotion must actually reclaim bytes; when the reduced copy is not smaller, the caller
        // evicts instead.
        if (reducedBytes >= source.ByteLength)
        {
            return false;
        }

        using (_gate.EnterScope())
        {
            // The budget check covers work already queued, so several quick enqueues cannot
            // together overshoot ByteBudget.
            if (_count == _pending.Length
                || reducedBytesResident + _pendingBytes + reducedBytes > ByteBudget)
            {
                return false;
            }

            // Ring buffer: the slot after the last queued item, wrapping at capacity. For example,
            // head 30, count 3 and capacity 32 give slot 1.
            var tail = (_head + _count) % _pending.Length;
            _pending[tail] = new PendingDemotion(key.WithTier(reducedTier), source, ReduceInfo(in info), everLeased);
            _count++;
            _pendingBytes += reducedBytes;
        }

        // 원판과 축소본의 차이가 되찾은 몫이다.
        reclaimedBytes = source.ByteLength - reducedBytes;
        return true;
    }

    /// <summary>
    /// 맡은 일을 하나 꺼낸다 — 없으면 false다.
    /// </summary>
    internal bool TryTake(out PendingDemotion pending)
    {
        using (_gate.EnterScope())
        {
            if (_count == 0)
            {
                pending = default;
                return false;
            }

            pending = _pending[_head];
            // Clearing the slot drops the array's reference to the source buffer, so a taken item
            // is not held by the queue.
            _pending[_head] = default;
            _head = (_head + 1) % _pending.Length;
            _count--;

            // The size is recomputed with the same formula TryEnqueue added, so _pendingBytes
            // returns exactly to its earlier value.
            _pendingBytes -= BoxDownsampler.ReducedByteLength(pending.Source.Width, pending.Source.Height, Factor);
        }

        return true;
    }

    /// <summary>
    /// 원판을 <see cref="BoxDownsampler"/>로 더 거칠게 하여 축소본을 돌려준다. 버퍼를 빌리지 못하면 null이다.
    /// 원판은 어느 경우에도 놓아 준다.
    /// </summary>
    internal PixelBuffer? Reduce(in PendingDemotion pending)
    {
        var source = pending.Source
            ?? throw new ArgumentException("빈 항목은 축소할 수 없다.", nameof(pending));

        PixelBuffer? reduced = null;
        try
        {
            var reducedWidth = BoxDownsampler.ReducedLength(source.Width, Factor);
            var reducedHeight = BoxDownsampler.ReducedLength(source.Height, Factor);

            if (!_pool.TryRent(reducedWidth, reducedHeight, source.Format, out reduced) || reduced is null)
            {
                return null;
            }

            BoxDownsampler.Reduce(source.AsReadOnlySpan(), source.Width, source.Height, reduced.AsSpan(), Factor);

            var result = reduced;
            // Clearing the local hands ownership to the caller, so the finally block disposes the
            // reduced buffer only on failure paths.
            reduced = null;
            return result;
        }
        finally
        {
            reduced?.Dispose();
            // The source is disposed on success, on failure and on exception; callers must not use
            // it after Reduce.
            source.Dispose();
        }
    }

    /// <summary>
    /// 대기 중인 일의 원판을 모두 놓아 준다.
    /// </summary>
    internal void DiscardPending()
    {
        while (TryTake(out var pending))
        {
            // Each taken item still owns its source buffer; disposing it here keeps discarded work
            // from leaking pooled memory.
            pending.Source!.Dispose();
        }
    }
}
