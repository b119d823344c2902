using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using XView.Render.Backend;

namespace XView.Render.Caching;

/// <summary>
/// The residency pool for quality-laddered page textures. Each tier of a page is its
/// own entry; the pool is held to a byte budget, and eviction is least-recently-used
/// across tiers, sparing what the current frame has used.
/// </summary>
public sealed class TextureCache : IDisposable
{
    /// <summary>Key (page index and tier width) to entry slot.</summary>
    private readonly Dictionary<long, int> _slots = [];
    /// <summary>
    /// The entries are kept packed in the range 0 to _count; RemoveSlot keeps them that way, and
    /// _slots maps each key to its current position.
    /// </summary>
    private Entry[] _entries = new Entry[16];
    private int _count;
    private long _bytesUsed;
    private long _frame;
    private long _evictionCount;
    private bool _disposed;

    /// <summary>
    /// A zero budget is rejected because every insert would then try to evict at once.
    /// </summary>
    public TextureCache(long budgetBytes)
    {
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(budgetBytes);
        BudgetBytes = budgetBytes;
    }

    public long BudgetBytes { get; }

    /// <summary>Texture bytes accounted here.</summary>
    public long BytesUsed => _bytesUsed;

    /// <summary>Live tiers across the whole ladder.</summary>
    public int Count => _count;

    /// <summary>How many entries were evicted to stay within budget.</summary>
    public long EvictionCount => _evictionCount;

    /// <summary>Start a frame — <see cref="TryGet"/>, <see cref="TryGetBest"/> and
    /// <see cref="Insert"/> stamp entries as used now, so eviction leaves what this frame shows.</summary>
    public void BeginFrame() => _frame++;

    /// <summary>The resident texture for this page at exactly this tier, or null.
    /// An entry whose texture is missing or lost is removed rather than returned.</summary>
    public bool TryGet(int index, QualityTier tier, [NotNullWhen(true)] out ITexture? texture)
    {
        texture = null;
        if (!_slots.TryGetValue(KeyOf(index, tier), out var slot))
            return false;
        var entry = _entries[slot];
        // A lost or missing texture is dropped here without counting as an eviction, so
        // EvictionCount reflects budget pressure only.
        if (entry.Texture is not { IsLost: false })
        {
            RemoveSlot(slot, count: false);
            return false;
        }
        _entries[slot].LastUseFrame = _frame;
        texture = entry.Texture;
        return true;
    }

    /// <summary>The finest resident tier for this page, as a fallback when the
    /// preferred tier is not resident. Stamps the chosen tier as used.</summary>
    public bool TryGetBest(int index, [NotNullWhen(true)] out ITexture? texture, out QualityTier tier)
    {
        texture = null;
        tier = QualityTier.None;
        // This is a linear scan over every entry, because _slots is keyed by page and width
        // together, not by page alone.
        for (var i = 0; i < _count; i++)
        {
            ref var entry = ref _entries[i];
            if (IndexOf(entry.Key) != index
                || entry.Texture is not { IsLost: false })
                continue;
            var candidate = QualityTier.Of(WidthOf(entry.Key));
            // The first valid match is always taken, so a page whose only tier is zero width is
            // still returned.
            if (texture is null || candidate.IsFinerThan(tier))
            {
                texture = entry.Texture;
                tier = candidate;
            }
        }
        if (texture is null)
            return false;
        // The lookup must use the chosen tier's key, because the slot index was not kept during
        // the scan.
        if (_slots.TryGetValue(KeyOf(index, tier), out var slot))
            _entries[slot].LastUseFrame = _frame;
        return true;
    }

    /// <summary>Insert a texture the cache now owns, then evict back into budget.
    /// Replacing an existing same-tier entry disposes the old texture; after
    /// <see cref="Dispose"/> the texture is disposed at once.</summary>
    public void Insert(int index, QualityTier tier, ITexture ownedTexture)
    {
        System.ArgumentNullException.ThrowIfNull(ownedTexture);
        if (_disposed)
        {
            ownedTexture.Dispose();
            return;
        }
        var key = KeyOf(index, tier);
        // The old same-tier texture is disposed before the new one is added, so the byte total
        // never counts both.
        if (_slots.TryGetValue(key, out var existing))
            RemoveSlot(existing, count: false);
        if (_count == _entries.Length)
            System.Array.Resize(ref _entries, _entries.Length * 2);
        _entries[_count] = new Entry
        {
            Key = key,
            Texture = ownedTexture,
            Bytes = ownedTexture.ByteLength,
            LastUseFrame = _frame,
        };
        // This runs before eviction, which may then evict other entries; the new entry is stamped
        // with the current frame, so it survives this pass.
        _slots[key] = _count;
        _count++;
        _bytesUsed += ownedTexture.ByteLength;
        EvictToBudget();
    }

    /// <summary>Dispose this page's tiers coarser than <paramref name="keepTier"/>.
    /// Returns how many were dropped.</summary>
    public int DropCoarserTiers(int index, QualityTier keepTier)
    {
        var dropped = 0;
        // The loop runs backward because RemoveSlot moves the last entry into the freed slot, and
        // that entry has already been visited.
        for (var i = _count - 1; i >= 0; i--)
        {
            var key = _entries[i].Key;
            if (IndexOf(key) != index)
                continue;
            // Only strictly coarser tiers are dropped; the kept tier itself and any finer ones
            // stay.
            if (!keepTier.IsFinerThan(QualityTier.Of(WidthOf(key))))
                continue;
            RemoveSlot(i, count: false);
            dropped++;
        }
        return dropped;
    }

    /// <summary>Dispose every resident texture. The pool stays usable.</summary>
    public void Clear()
    {
        for (var i = 0; i < _count; i++)
        {
            _entries[i].Texture?.Dispose();
            _entries[i] = default;
        }
        _slots.Clear();
        _count = 0;
        _bytesUsed = 0;
    }

    public void Dispose()
    {
        // Dispose is idempotent; later Inserts dispose their textures immediately instead of
        // storing them.
        if (_disposed)
            return;
        _disposed = true;
        Clear();
    }

    /// <summary>
    /// The width is stored as its unsigned bits in the low word, so a negative width cannot
    /// sign-extend over the page index.
    /// </summary>
    private static long KeyOf(int index, QualityTier tier) => ((long)index << 32) | (uint)tier.PixelWidth;

    private static int IndexOf(long key) => (int)(key >> 32);

    private static int WidthOf(long key) => (int)(uint)key;

    /// <summary>Evict least-recently-used tiers until within budget. Entries stamped
    /// this frame are skipped.</summary>
    private void EvictToBudget()
    {
        while (_bytesUsed > BudgetBytes)
        {
            var victim = -1;
            var oldest = long.MaxValue;
            for (var i = 0; i < _count; i++)
            {
                // Entries used this frame are never evicted, even if that leaves the cache over
                // budget.
                if (_entries[i].LastUseFrame >= _frame)
                    continue;
                // Using greater-than rather than greater-or-equal means that among equally old
                // entries, the last one scanned is chosen.
                if (_entries[i].LastUseFrame > oldest)
                    continue;
                oldest = _entries[i].LastUseFrame;
                victim = i;
            }
            // When everything is in use this frame, the loop stops over budget instead of looping
            // forever.
            if (victim < 0)
                return;
            RemoveSlot(victim, count: true);
        }
    }

    /// <summary>Remove and dispose a slot by moving the last entry into it, so
    /// removal neither allocates nor shifts entries.</summary>
    private void RemoveSlot(int slot, bool count)
    {
        var entry = _entries[slot];
        _bytesUsed -= entry.Bytes;
        entry.Texture?.Dispose();
        _slots.Remove(entry.Key);

        var last = _count - 1;
        // Removing the last slot needs no move; otherwise the moved entry's key must be repointed
        // in _slots.
        if (slot != last)
        {
            _entries[slot] = _entries[last];
            _slots[_entries[slot].Key] = slot;
        }
        // The freed slot is cleared so the array no longer holds a reference to the texture.
        _entries[last] = default;
        _count = last;

        if (count)
            _evictionCount++;
    }

    private struct Entry
    {
        public long Key;
        public ITexture? Texture;
        public long Bytes;
        public long LastUseFrame;
    }
}
