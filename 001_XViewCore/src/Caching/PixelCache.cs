using XView.Abstractions;
using XView.Core.Pipeline;

namespace XView.Core.Caching;

/// <summary>
/// 디코드한 픽셀의 바이트 예산 캐시. 키는 <see cref="PixelKey"/>이고, 보이는 창 안의 쪽은
/// <see cref="LeaseIntent.Visible"/>, 그 밖의 쪽은 <see cref="LeaseIntent.Speculative"/>로 본다.
/// </summary>
/// <remarks>
/// <para>Intent is read from the current visible range when it matters, not stored with the entry, so a page the
/// reader has left becomes expendable at once.</para>
/// <para>자리가 모자라면 추측 항목을 오래된 순으로 먼저 내보내고, 보이는 항목을 담을 때만 보이는 항목까지 내보낸다.
/// 빌려 준 항목은 내보내지 않는다 — 돌려받을 때까지 픽셀이 살아 있다.</para>
/// <para>내보내는 항목은 <see cref="PixelDemoter"/>가 받으면 축소 세대로 다시 담긴다. 축소 세대는 본 예산 밖의
/// 제 예산(<see cref="PixelDemoter.ByteBudget"/>)을 쓴다.</para>
/// </remarks>
internal sealed class PixelCache : IPixelLeaseOwner, IDisposable
{
    private const PixelFormat Format = PixelFormat.Bgra32Premul;

    private readonly Dictionary<PixelKey, Entry> _entries = [];
    private readonly PixelDemoter _demoter;
    private readonly PixelCacheCounters _counters;
    private readonly Lock _gate = new();

    // One slot and token per lease, so a second Dispose of a copied lease finds the token gone and is ignored.
    private Entry?[] _leases = new Entry?[8];
    private int[] _tokens = new int[8];
    private readonly Stack<int> _freeSlots = new();
    private int _usedSlots;
    private int _lastToken;

    private long _bytesResident;
    private long _reducedBytesResident;
    private long _sequence;
    private int _visibleFirst;
    private int _visibleLast = -1;
    private bool _disposed;

    internal PixelCache(IBufferPool pool, long byteBudget, TimeProvider time)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(byteBudget);
        ByteBudget = byteBudget;
        _demoter = new PixelDemoter(pool, byteBudget >> PixelDemoter.BudgetShift);
        _counters = new PixelCacheCounters(time);
    }

    internal long ByteBudget { get; }

    /// <summary>본 세대에 담긴 바이트. 축소 세대는 세지 않는다.</summary>
    internal long BytesResident
    {
        get { using (_gate.EnterScope()) return _bytesResident; }
    }

    /// <summary>보이는 쪽의 범위(양 끝 포함)를 바꾼다.</summary>
    internal void SetVisible(int first, int last)
    {
        using (_gate.EnterScope())
        {
            _visibleFirst = first;
            _visibleLast = last;
        }
    }

    /// <summary>
    /// 버퍼를 맡는다. 거절한 버퍼도 캐시가 놓아 준다. 같은 키가 이미 있으면 그것을 두고 새 버퍼를 놓는다.
    /// </summary>
    internal bool TryStore(in PixelKey key, PixelBuffer buffer, in PixelEntryInfo info)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        List<PixelBuffer> released = [];
        PixelBuffer? refused = buffer;
        bool stored = false;

        using (_gate.EnterScope())
        {
            if (!_disposed && buffer.ByteLength <= ByteBudget)
            {
                if (_entries.ContainsKey(key))
                {
                    stored = true;
                }
                else if (MakeRoom(buffer.ByteLength, IntentOf(key.Page.Index), released))
                {
                    _entries[key] = new Entry(key, buffer, info, reduced: false) { Sequence = ++_sequence };
                    _bytesResident += buffer.ByteLength;
                    stored = true;
                    refused = null;
                }
            }
        }

        refused?.Dispose();
        Release(released);
        RunDemotions();
        return stored;
    }

    /// <summary>본 세대를 <paramref name="targetBytes"/> 이하로 줄이고 되찾은 바이트를 돌려준다. 축소하지 않고 놓는다.</summary>
    internal long Trim(long targetBytes)
    {
        List<PixelBuffer> released = [];
        long reclaimed;
        using (_gate.EnterScope())
        {
            long before = _bytesResident;
            while (_bytesResident > targetBytes
                   && (Oldest(LeaseIntent.Speculative) ?? Oldest(LeaseIntent.Visible)) is { } victim)
            {
                Evict(victim, demote: false, released);
            }

            reclaimed = before - _bytesResident;
        }

        Release(released);
        return reclaimed;
    }

    internal bool Contains(in PixelKey key)
    {
        using (_gate.EnterScope()) return _entries.ContainsKey(key);
    }

    /// <summary>이 쪽의 항목이 하나라도 있는가.</summary>
    internal bool ContainsAny(PageRef page)
    {
        using (_gate.EnterScope()) return Find(page, ScaleTier.Full, allowLower: true, out _) is not null;
    }

    /// <summary>이 키의 단계만큼의 픽셀이 이미 있는가 — 그 단계 자체이거나, 그만큼 큰 다른 단계.</summary>
    internal bool Covers(in PixelKey key)
    {
        using (_gate.EnterScope()) return Find(key.Page, key.Tier, allowLower: false, out _) is not null;
    }

    /// <summary>
    /// 이 단계를 덮는 가장 싼 항목을, 없고 <paramref name="allowLower"/>이면 가장 큰 항목을 빌려 준다.
    /// </summary>
    internal bool TryLease(PageRef page, ScaleTier tier, bool allowLower, out PixelLease lease, out ScaleTier served)
    {
        using (_gate.EnterScope())
        {
            if (_disposed || Find(page, tier, allowLower, out bool covers) is not { } entry)
            {
                _counters.RecordMiss(LeaseIntent.Visible);
                lease = default;
                served = tier;
                return false;
            }

            int slot = _freeSlots.Count > 0 ? _freeSlots.Pop() : _usedSlots++;
            if (slot == _leases.Length)
            {
                Array.Resize(ref _leases, slot * 2);
                Array.Resize(ref _tokens, slot * 2);
            }

            // Zero is never a token, so a default lease can never match a slot.
            _lastToken = _lastToken == int.MaxValue ? 1 : _lastToken + 1;
            _leases[slot] = entry;
            _tokens[slot] = _lastToken;
            entry.Leases++;
            entry.EverLeased = true;
            entry.Sequence = ++_sequence;
            _counters.RecordHit(entry.Key.Tier, covers);

            served = entry.Key.Tier;
            lease = new PixelLease(this, slot, _lastToken, entry.Buffer, entry.Info.SourceSize,
                entry.Info.Orientation, entry.Info.IsOpaque);
            return true;
        }
    }

    public void ReleaseLease(int slot, int token)
    {
        PixelBuffer? retired = null;
        using (_gate.EnterScope())
        {
            if ((uint)slot >= (uint)_usedSlots || _tokens[slot] != token || _leases[slot] is not { } entry)
                return;

            _leases[slot] = null;
            _tokens[slot] = 0;
            _freeSlots.Push(slot);
            // An entry dropped while leased (only Dispose does that) is released with its last lease.
            if (--entry.Leases == 0 && entry.Retired)
                retired = entry.Buffer;
        }

        retired?.Dispose();
    }

    public void Dispose()
    {
        List<PixelBuffer> released = [];
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            foreach (Entry entry in _entries.Values)
            {
                if (entry.Leases > 0) entry.Retired = true;
                else released.Add(entry.Buffer);
            }

            _entries.Clear();
            _bytesResident = 0;
            _reducedBytesResident = 0;
        }

        _demoter.DiscardPending();
        Release(released);
    }

    private LeaseIntent IntentOf(int index)
        => index >= _visibleFirst && index <= _visibleLast ? LeaseIntent.Visible : LeaseIntent.Speculative;

    private bool MakeRoom(long bytes, LeaseIntent intent, List<PixelBuffer> released)
    {
        while (_bytesResident + bytes > ByteBudget)
        {
            // Speculative entries go first; only a visible store may then take visible entries too.
            Entry? victim = Oldest(LeaseIntent.Speculative)
                ?? (intent == LeaseIntent.Visible ? Oldest(LeaseIntent.Visible) : null);
            if (victim is null) return false;
            Evict(victim, demote: true, released);
        }

        return true;
    }

    /// <summary>이 의도의 빌려 주지 않은 본 세대 항목 중 가장 오래 쓰지 않은 것. 항목 수만큼 훑는다.</summary>
    private Entry? Oldest(LeaseIntent intent)
    {
        Entry? oldest = null;
        foreach (Entry entry in _entries.Values)
        {
            if (entry.Reduced || entry.Leases > 0 || IntentOf(entry.Key.Page.Index) != intent) continue;
            if (oldest is null || entry.Sequence < oldest.Sequence) oldest = entry;
        }

        return oldest;
    }

    private void Evict(Entry entry, bool demote, List<PixelBuffer> released)
    {
        _entries.Remove(entry.Key);
        long bytes = entry.Buffer.ByteLength;
        _bytesResident -= bytes;

        // A demoted entry is re-filed, not lost, so it is counted apart from evictions.
        if (demote && _demoter.TryEnqueue(entry.Key, entry.Buffer, entry.Info, entry.EverLeased,
                _reducedBytesResident, out long reclaimed))
        {
            _counters.RecordDemotion(reclaimed);
            return;
        }

        _counters.RecordEviction(bytes, entry.EverLeased);
        released.Add(entry.Buffer);
    }

    /// <summary>맡긴 축소를 잠금 밖에서 해 축소 세대로 담는다. 같은 키가 그 사이 생겼으면 축소본을 놓는다.</summary>
    private void RunDemotions()
    {
        while (_demoter.TryTake(out PendingDemotion pending))
        {
            PixelBuffer? reduced = _demoter.Reduce(in pending);
            if (reduced is null) continue;

            using (_gate.EnterScope())
            {
                var entry = new Entry(pending.Key, reduced, pending.Info, reduced: true)
                {
                    Sequence = ++_sequence,
                    EverLeased = pending.EverLeased,
                };
                if (!_disposed && _entries.TryAdd(pending.Key, entry))
                {
                    _reducedBytesResident += reduced.ByteLength;
                    continue;
                }
            }

            reduced.Dispose();
        }
    }

    /// <summary>
    /// Tiers are walked coarse to fine, so the first entry that covers the tier is the cheapest one; failing that,
    /// the last one seen is the largest.
    /// </summary>
    private Entry? Find(PageRef page, ScaleTier tier, bool allowLower, out bool covers)
    {
        Entry? largest = null;
        for (ScaleTier t = ScaleTier.Eighth; ; t = TierLadder.Finer(t))
        {
            if (_entries.TryGetValue(new PixelKey(page, t, Format), out Entry? entry))
            {
                PageDimensions need = TierLadder.SizeFor(entry.Info.SourceSize, tier);
                if (t == tier || (entry.Buffer.Width >= need.Width && entry.Buffer.Height >= need.Height))
                {
                    covers = true;
                    return entry;
                }

                largest = entry;
            }

            if (t == ScaleTier.Full) break;
        }

        covers = false;
        return allowLower ? largest : null;
    }

    private static void Release(List<PixelBuffer> buffers)
    {
        foreach (PixelBuffer buffer in buffers)
            buffer.Dispose();
    }

    private sealed class Entry(PixelKey key, PixelBuffer buffer, PixelEntryInfo info, bool reduced)
    {
        internal PixelKey Key { get; } = key;
        internal PixelBuffer Buffer { get; } = buffer;
        internal PixelEntryInfo Info { get; } = info;
        /// <summary>축소 세대의 항목 — 본 예산에 들지 않는다.</summary>
        internal bool Reduced { get; } = reduced;
        internal long Sequence;
        internal int Leases;
        internal bool EverLeased;
        internal bool Retired;
    }
}
