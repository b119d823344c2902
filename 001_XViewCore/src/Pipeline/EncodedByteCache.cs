/*
 * Keeps its own copies of encoded page bytes per page index, up to a byte budget, and evicts the
 * least recently used entries. Every hit and every store stamps the entry with a rising sequence
 * number, and eviction scans for the smallest stamp. `Store` copies the caller's span before
 * taking the lock, so the cache owns its arrays. `TryGet` hands out that array and its length
 * without copying.
 */
using System.Threading;

namespace XView.Core.Pipeline;

/// <summary>
/// Byte-budgeted LRU cache of encoded page bytes, keyed by page index.
/// </summary>
/// <remarks>Thread-safe; lookup, store, eviction, and hit/byte accounting happen under one
/// lock. The residency figure is <see cref="BytesResident"/>.</remarks>
internal sealed class EncodedByteCache
{
    private readonly Dictionary<int, Entry> _entries = [];
    private readonly long _byteBudget;
    private readonly Lock _gate = new();
    private long _bytesResident;
    /// <summary>
    /// Recency counter: a larger value means the entry was touched more recently.
    /// </summary>
    private long _sequence;
    private long _hits;
    private long _misses;

    internal EncodedByteCache(long byteBudget)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(byteBudget);
        _byteBudget = byteBudget;
    }

    internal long BytesResident => Interlocked.Read(ref _bytesResident);

    internal long ByteBudget => _byteBudget;

    internal int Count
    {
        get
        {
            using (_gate.EnterScope())
                return _entries.Count;
        }
    }

    internal long Hits => Interlocked.Read(ref _hits);

    internal long Misses => Interlocked.Read(ref _misses);

    internal bool TryGet(int index, out byte[] array, out int length)
    {
        using (_gate.EnterScope())
        {
            if (_entries.TryGetValue(index, out var entry))
            {
                // `Entry` is a value record, so the refreshed stamp has to be written back into
                // the dictionary.
                _entries[index] = entry with { Sequence = ++_sequence };
                array = entry.Array;
                length = entry.Length;
                _hits++;
                return true;
            }
        }
        array = [];
        length = 0;
        Interlocked.Increment(ref _misses);
        return false;
    }

    internal bool Store(int index, ReadOnlySpan<byte> data)
    {
        // A zero budget disables storing, and data larger than the whole budget could never fit,
        // so both are refused before anything is evicted.
        if (_byteBudget <= 0 || data.IsEmpty || data.Length > _byteBudget)
            return false;

        var copy = GC.AllocateUninitializedArray<byte>(data.Length);
        data.CopyTo(copy);
        using (_gate.EnterScope())
        {
            // A replaced entry is removed first, so its bytes are not counted against its own
            // replacement.
            if (_entries.TryGetValue(index, out var existing))
            {
                _bytesResident -= existing.Length;
                _entries.Remove(index);
            }
            // Evicts oldest first until the copy fits. For example, with budget 100, 90 resident
            // and a 30-byte copy, entries go until 70 or fewer bytes remain.
            while (_bytesResident + copy.Length > _byteBudget && _entries.Count > 0)
                EvictOldest();
            if (_bytesResident + copy.Length > _byteBudget)
                return false;

            _entries[index] = new Entry(copy, data.Length, ++_sequence);
            _bytesResident += copy.Length;
            return true;
        }
    }

    internal bool Remove(int index)
    {
        using (_gate.EnterScope())
        {
            if (!_entries.TryGetValue(index, out var entry)) return false;
            _bytesResident -= entry.Length;
            return _entries.Remove(index);
        }
    }

    internal void Clear()
    {
        using (_gate.EnterScope())
        {
            _entries.Clear();
            _bytesResident = 0;
        }
    }

    private void EvictOldest()
    {
        // Linear scan for the smallest sequence; `victim` stays -1 only when the dictionary is
        // empty.
        var victim = -1;
        var sequence = long.MaxValue;
        foreach (var entry in _entries)
        {
            if (entry.Value.Sequence >= sequence)
                continue;
            sequence = entry.Value.Sequence;
            victim = entry.Key;
        }
        if (victim >= 0 && _entries.Remove(victim, out var evicted))
            _bytesResident -= evicted.Length;
    }

    private readonly record struct Entry(byte[] Array, int Length, long Sequence);
}
