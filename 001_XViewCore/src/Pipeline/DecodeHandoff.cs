/*
 * Passes decoded pages from producers to one consumer through a fixed ring of slots guarded by one
 * lock. Two semaphores count the two sides. `_freeSlots` hands out up to `capacity` permits, which
 * producers await with `ReserveAsync` and give back with `ReleaseSlot`. `_ready` gets one release
 * per published slot, and `TryTake` blocks on it before dequeuing. `WakeWaiters` can release
 * `_ready` with no slot behind it, so a woken `TryTake` finds an empty ring and returns false.
 * `Dispose` drains the ring and disposes any data still queued.
 */
namespace XView.Core.Pipeline;

/// <summary>
/// Bounded, lock-ordered handoff from CPU decode workers to the single device pump.
/// </summary>
internal sealed class DecodeHandoff : IDisposable
{
    private readonly Slot[] _ring;
    private readonly SemaphoreSlim _freeSlots;
    private readonly SemaphoreSlim _ready = new(0);
    private readonly Lock _gate = new();
    private int _head;
    private int _count;

    internal DecodeHandoff(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _ring = new Slot[capacity];
        _freeSlots = new SemaphoreSlim(capacity, capacity);
    }

    internal int Capacity => _ring.Length;

    internal int Count
    {
        get
        {
            using (_gate.EnterScope())
                return _count;
        }
    }

    internal Task ReserveAsync(CancellationToken ct) => _freeSlots.WaitAsync(ct);

    internal void ReleaseSlot() => _freeSlots.Release();

    internal bool TryPublish(in PageJob job, PageData ownedData)
    {
        ArgumentNullException.ThrowIfNull(ownedData);
        using (_gate.EnterScope())
        {
            if (_count >= _ring.Length)
                return false;

            // The tail is head plus count, wrapped: with capacity 4, head 3 and count 2, the new
            // slot is index 1.
            _ring[(_head + _count) % _ring.Length] = new Slot(job, ownedData);
            _count++;
        }

        _ready.Release();
        return true;
    }

    internal bool TryTake(CancellationToken ct, out PageJob job, out PageData? ownedData)
    {
        job = default;
        ownedData = null;
        try { _ready.Wait(ct); }
        catch (OperationCanceledException) { return false; }
        using (_gate.EnterScope())
        {
            // A release from `WakeWaiters` with nothing queued ends up here and reports no job.
            if (_count == 0) return false;
            var slot = _ring[_head];
            // Clearing the slot drops the ring's reference, so the caller is the only holder of
            // the taken `PageData`.
            _ring[_head] = default;
            _head = (_head + 1) % _ring.Length;
            _count--;
            job = slot.Job;
            ownedData = slot.Data;
            return ownedData is not null;
        }
    }

    internal void WakeWaiters(int count) => _ready.Release(count);

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            while (_count > 0)
            {
                var slot = _ring[_head];
                _ring[_head] = default;
                _head = (_head + 1) % _ring.Length;
                _count--;
                slot.Data?.Dispose();
            }
        }

        _freeSlots.Dispose();
        _ready.Dispose();
    }

    private readonly record struct Slot(PageJob Job, PageData? Data);
}
