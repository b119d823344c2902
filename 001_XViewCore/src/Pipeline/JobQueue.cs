/*
 * Holds pending page jobs in four fixed-size ring buffers, one per priority level, which share one
 * array with a block of `capacityPerLevel` slots each. A per-page bitmask of queued tiers refuses
 * a second job for the same page and tier. The bit clears when the job is dequeued as unwanted,
 * dropped, or passed to `Complete`. Dequeue serves the lowest-numbered nonempty level. At pop time
 * it discards two kinds of job: those from an older generation that were not re-planned in the
 * current one, and those whose deadline has passed.
 */
namespace XView.Core.Pipeline;

/// <summary>
/// Replace-before-dequeue dwell queues: enqueue cannot await, and displayed/center/
/// viewport/prefetch/background work cannot head-of-line wait behind stale prefetch.
/// </summary>
internal sealed class JobQueue
{
    private const int LevelCount = 4;

    private readonly Lock _gate = new();
    private readonly PageJob[] _slots;
    private readonly int[] _head = new int[LevelCount];
    private readonly int[] _size = new int[LevelCount];
    private readonly int _capacity;
    /// <summary>
    /// Per-page bitmask of tiers that are queued, or dequeued and not yet completed.
    /// </summary>
    private readonly byte[] _queuedTiers;
    /// <summary>
    /// Tiers planned per page; valid only while `_plannedGeneration` for that page equals the
    /// current generation.
    /// </summary>
    private readonly byte[] _plannedTiers;
    private readonly long[] _plannedGeneration;
    private long _generation = 1;
    private long _discarded;
    private int _count;

    internal JobQueue(int pageCount, int capacityPerLevel)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacityPerLevel);
        _capacity = capacityPerLevel;
        _slots = new PageJob[LevelCount * capacityPerLevel];
        _queuedTiers = new byte[pageCount];
        _plannedTiers = new byte[pageCount];
        _plannedGeneration = new long[pageCount];
    }

    internal long Generation => Volatile.Read(ref _generation);

    internal int Count => Volatile.Read(ref _count);

    internal long DiscardedCount => Interlocked.Read(ref _discarded);

    internal long BeginGeneration() => Interlocked.Increment(ref _generation);

    internal void MarkPlanned(int index, Caching.ScaleTier tier)
    {
        if ((uint)index >= (uint)_plannedTiers.Length) return;
        var generation = Volatile.Read(ref _generation);
        using (_gate.EnterScope())
        {
            // The first mark of a new generation clears the stale bitmask before adding the tier.
            if (_plannedGeneration[index] != generation)
            {
                _plannedGeneration[index] = generation;
                _plannedTiers[index] = 0;
            }
            _plannedTiers[index] |= (byte)tier;
        }
    }

    internal bool TryEnqueue(in PageJob job)
    {
        if ((uint)job.Index >= (uint)_queuedTiers.Length)
            return false;
        var level = (int)job.Priority;
        using (_gate.EnterScope())
        {
            // Rejects a page/tier pair that is already outstanding, and rejects a full level
            // rather than waiting.
            if ((_queuedTiers[job.Index] & (byte)job.Tier) != 0 || _size[level] >= _capacity)
                return false;
            // Block start plus wrapped tail: with capacity 8, level 2, head 6 and size 3, this
            // gives 16 + 1 = slot 17.
            var slot = level * _capacity + (_head[level] + _size[level]) % _capacity;
            _slots[slot] = job;
            _size[level]++;
            _queuedTiers[job.Index] |= (byte)job.Tier;
            _count++;
            return true;
        }
    }

    internal bool TryDequeue(long nowTimestamp, out PageJob job, out int discarded)
    {
        var generation = Volatile.Read(ref _generation);
        discarded = 0;
        using (_gate.EnterScope())
        {
            while (TryPop(out job))
            {
                if (IsWanted(in job, generation, nowTimestamp))
                    return true;
                // Clearing the tier bit lets the same page and tier be enqueued again.
                _queuedTiers[job.Index] &= (byte)~job.Tier;
                _discarded++;
                discarded++;
            }
        }
        job = default;
        return false;
    }

    internal void Complete(int index, Caching.ScaleTier tier)
    {
        if ((uint)index >= (uint)_queuedTiers.Length) return;
        using (_gate.EnterScope()) _queuedTiers[index] &= (byte)~tier;
    }

    internal int DropOutside(int first, int last)
    {
        var dropped = 0;
        using (_gate.EnterScope())
        {
            for (var level = 0; level < LevelCount; level++)
            {
                // Compacts each level in place, keeping only indices in [first, last]. The write
                // cursor never passes the read cursor, so a kept job never overwrites one not yet
                // read.
                var oldSize = _size[level];
                _size[level] = 0;
                var oldHead = _head[level];
                var write = 0;
                for (var i = 0; i < oldSize; i++)
                {
                    var job = _slots[level * _capacity + (oldHead + i) % _capacity];
                    if (job.Index >= first && job.Index <= last)
                        _slots[level * _capacity + (oldHead + write++) % _capacity] = job;
                    else
                    {
                        _queuedTiers[job.Index] &= (byte)~job.Tier;
                        dropped++;
                    }
                }
                _size[level] = write;
            }
            _count -= dropped;
            _discarded += dropped;
        }
        return dropped;
    }

    internal int DropLevel(RequestPriority priority)
    {
        var level = (int)priority;
        if ((uint)level >= LevelCount)
            return 0;
        using (_gate.EnterScope())
        {
            var dropped = _size[level];
            for (var i = 0; i < dropped; i++)
            {
                var job = _slots[level * _capacity + (_head[level] + i) % _capacity];
                _queuedTiers[job.Index] &= (byte)~job.Tier;
            }
            _size[level] = 0;
            // With the level empty, its head can restart at the block's first slot.
            _head[level] = 0;
            _count -= dropped;
            _discarded += dropped;
            return dropped;
        }
    }

    private bool TryPop(out PageJob job)
    {
        // Level 0 is tried first, so lower numeric priority values are served first.
        for (var level = 0; level < LevelCount; level++)
        {
            if (_size[level] == 0) continue;
            job = _slots[level * _capacity + _head[level]];
            _head[level] = (_head[level] + 1) % _capacity;
            _size[level]--;
            _count--;
            return true;
        }
        job = default;
        return false;
    }

    private bool IsWanted(in PageJob job, long generation, long nowTimestamp)
    {
        // A job from an earlier generation survives only if `MarkPlanned` marked its page and tier
        // in the current generation.
        if (job.Generation != generation &&
            (_plannedGeneration[job.Index] != generation || (_plannedTiers[job.Index] & (byte)job.Tier) == 0))
            return false;
        // Current-priority jobs never expire, and a zero deadline or a zero clock also turns the
        // deadline check off.
        return job.Priority == RequestPriority.Current ||
               job.DeadlineTimestamp == 0 || nowTimestamp == 0 ||
               nowTimestamp <= job.DeadlineTimestamp;
    }
}
