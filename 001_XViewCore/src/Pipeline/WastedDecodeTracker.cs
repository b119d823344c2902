using XView.Abstractions;
using XView.Core.Caching;

namespace XView.Core.Pipeline;

/// <summary>
/// 디코드해 저장한 (페이지, 티어) 주소를 기록해 두고, 캐시에서 빠진 항목을 조금씩 걷어내며
/// 그 결과가 표시에 건네졌는지를 지표에 남기는 문서 단위 장부.
///
/// <para>장치: 고정 용량 열린주소법 표. 저장 시점에 키를 등록하고, 걷어낼 때만 캐시를 조회한다.</para>
/// </summary>
internal sealed class WastedDecodeTracker
{
    private const int SweepStepsPerStore = 8;

    private readonly long[] _keys;
    private readonly bool[] _leased;
    private readonly int _mask;
    private readonly Lock _gate = new();
    private int _cursor;

    /// <summary>용량을 2의 거듭제곱으로 올려 표 크기로 쓴다.</summary>
    internal WastedDecodeTracker(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        var size = 1;
        while (size < capacity) size <<= 1;
        _keys = new long[size];
        _leased = new bool[size];
        _mask = size - 1;
    }

    internal int TrackedCount
    {
        get
        {
            using var scope = _gate.EnterScope();
            var n = 0;
            for (var i = 0; i < _keys.Length; i++)
            {
                if (_keys[i] != 0)
                    n++;
            }

            return n;
        }
    }

    /// <summary>(페이지 번호, tier) 주소를 한 값으로. index+1이라 키에 0이 없다 — 빈 칸을 0으로 쓴다.</summary>
    internal static long KeyOf(int index, ScaleTier tier) => ((long)index + 1) << 8 | (byte)tier;

    /// <summary>주소를 등록한다 — 이미 있던 주소면 <see cref="OnLeased"/> 표시를 유지하고, 표가 가득 차면 기록하지 않는다.</summary>
    internal void OnStored(int index, ScaleTier tier)
    {
        var key = KeyOf(index, tier);
        using var scope = _gate.EnterScope();
        var i = Probe(key, out var found);
        if (i < 0)
            return; // 가득 참 — 기록하지 않는다

        _keys[i] = key;
        // A freshly inserted key starts as not leased; a re-store keeps the earlier lease mark.
        _leased[i] = found && _leased[i];
    }

    /// <summary>
    /// 이 주소의 결과가 표시에 건네졌음을 표시한다. 등록되지 않은 주소는 무시한다.
    /// </summary>
    internal void OnLeased(int index, ScaleTier tier)
    {
        var key = KeyOf(index, tier);
        using var scope = _gate.EnterScope();
        var i = Probe(key, out var found);
        if (i >= 0 && found)
            _leased[i] = true;
    }

    /// <summary>
    /// 커서부터 최대 <paramref name="steps"/>칸(0이면 기본 8칸)을 보고, 캐시에 더는 없는 항목을 장부에서 지우며
    /// 건네졌는지 여부를 지표에 남긴다. 지운 항목 수를 돌려준다.
    /// </summary>
    internal int Sweep(PixelCache cache, BookId book, PipelineMetrics metrics, int steps = 0)
    {
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(metrics);

        var budget = steps > 0 ? steps : SweepStepsPerStore;
        var reclaimed = 0;
        for (var step = 0; step < budget; step++)
        {
            long key;
            bool leased;
            int slot;
            using (_gate.EnterScope())
            {
                slot = _cursor & _mask;
                _cursor++;
                key = _keys[slot];
                leased = _leased[slot];
            }

            if (key == 0)
                continue;

            // Rebuilds the page index and tier by reversing KeyOf: the high bits hold index + 1
            // and the low byte holds the tier.
            var pixelKey = new PixelKey(new PageRef(book, (int)((key >> 8) - 1)), (ScaleTier)(byte)key, default);
            // The cache lookup runs outside the lock, so a slow cache never blocks OnStored or
            // OnLeased.
            if (cache.Contains(in pixelKey))
                continue; // 아직 캐시에 있다

            using (_gate.EnterScope())
            {
                // 그 사이 다른 등록이 이 칸을 바꿨으면 건드리지 않는다.
                if (_keys[slot] != key)
                    continue;

                // Clearing a slot in the middle of a probe chain can hide keys stored beyond it;
                // Probe then returns this empty slot instead, and a later OnStored can register
                // the same address twice.
                _keys[slot] = 0;
                _leased[slot] = false;
            }

            metrics.RecordDecodeRetired(leased);
            reclaimed++;
        }

        return reclaimed;
    }

    /// <summary>
    /// 열린주소 조회 — 키가 있는 칸 또는 첫 빈 칸을 돌려주고, 표가 가득 차 있으면 -1.
    /// </summary>
    private int Probe(long key, out bool found)
    {
        // Multiplicative hashing spreads keys across the table; the mask keeps the result in range
        // because the size is a power of two.
        var start = (int)(key * 2654435761L & _mask);
        // At most one full pass over the table; if no matching key and no empty slot is found, the
        // table is full.
        for (var probe = 0; probe <= _mask; probe++)
        {
            var slot = (start + probe) & _mask;
            if (_keys[slot] == key)
            {
                found = true;
                return slot;
            }

            if (_keys[slot] == 0)
            {
                found = false;
                return slot; // 빈 칸
            }
        }

        found = false;
        return -1;
    }
}
