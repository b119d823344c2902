using Microsoft.Win32.SafeHandles;
using XView.Abstractions;

namespace XView.Core.Archives;

/// <summary>
/// Extracted entries kept in a temporary file, one slot per entry.
/// </summary>
/// <remarks>
/// Each slot is appended once during preparation and read afterwards; the file is deleted when
/// its handle closes. The offsets are in an array rather than a map because they are written
/// once each during preparation and only read afterwards. Visibility comes from
/// <see cref="Volatile"/> on the append offset.
/// </remarks>
internal sealed class SpillStore : IDisposable
{
    private readonly SafeFileHandle _handle;
    private readonly Slot[] _slots;
    /// <summary>
    /// Only one writer appends, and reads of this field go through Volatile.
    /// </summary>
    private long _appendOffset;

    public SpillStore(int slotCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(slotCount);

        _slots = new Slot[slotCount];
        // Missing means not filled yet, which is distinct from a failure recorded during
        // extraction.
        Array.Fill(_slots, Slot.Missing);

        string path = Path.Combine(Path.GetTempPath(), $"xview-{Guid.NewGuid():N}.spill");

        // CreateNew together with a fresh GUID name means an existing file is never reused, and
        // DeleteOnClose removes the file even after an error.
        _handle = File.OpenHandle(
            path,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            FileOptions.DeleteOnClose | FileOptions.RandomAccess | FileOptions.Asynchronous);
    }

    public long BytesStored => Volatile.Read(ref _appendOffset);

    public async ValueTask AppendAsync(int slot, ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(slot);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(slot, _slots.Length);

        // Plain read: appends are sequential, so no other write races this one.
        long offset = _appendOffset;

        await RandomAccess.WriteAsync(_handle, bytes, offset, ct).ConfigureAwait(false);

        // The offset is published before the slot, so a reader that sees the slot also sees the
        // bytes behind it.
        Volatile.Write(ref _appendOffset, offset + bytes.Length);
        _slots[slot] = new Slot(offset, bytes.Length, SourceError.None);
    }

    public void MarkFailed(int slot, SourceError error)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(slot);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(slot, _slots.Length);

        // A failed slot has no bytes, and its zero offset is never read.
        _slots[slot] = new Slot(0, 0, error);
    }

    /// <summary>True once the page's extraction has finished, however it finished.</summary>
    public bool IsFilled(int slot) => (uint)slot < (uint)_slots.Length && _slots[slot].Error != SourceError.NotFound;

    /// <summary>
    /// A maxBytes of zero or less returns the whole entry; a positive value returns at most that
    /// many bytes.
    /// </summary>
    public async ValueTask<ArchiveReadOutcome> ReadAsync(int slot, int maxBytes, CancellationToken ct)
    {
        if ((uint)slot >= (uint)_slots.Length)
        {
            return ArchiveReadOutcome.Failed(SourceError.NotFound);
        }

        Slot entry = _slots[slot];

        if (entry.Error != SourceError.None)
        {
            return ArchiveReadOutcome.Failed(entry.Error);
        }

        // For example, a 10,000-byte entry read with maxBytes 4,096 returns only its first 4,096
        // bytes.
        int want = maxBytes > 0 ? Math.Min(maxBytes, entry.Length) : entry.Length;

        if (want == 0)
        {
            return ArchiveReadOutcome.Success(Array.Empty<byte>(), 0);
        }

        // Not rented: the image source hands these bytes to a decoder that may keep working
        // on them after this store has been disposed.
        byte[] buffer = GC.AllocateUninitializedArray<byte>(want);

        int filled = 0;

        while (filled < want)
        {
            // RandomAccess can return fewer bytes than asked for, so the read loops until the
            // buffer is full.
            int read = await RandomAccess.ReadAsync(_handle, buffer.AsMemory(filled, want - filled), entry.Offset + filled, ct)
                .ConfigureAwait(false);

            if (read <= 0)
            {
                // Extraction records the length it inflated; a file that ends before that
                // means the temp file was altered or truncated underneath us.
                return ArchiveReadOutcome.Failed(SourceError.Corrupt);
            }

            filled += read;
        }

        return ArchiveReadOutcome.Success(buffer, filled);
    }

    public void Dispose() => _handle.Dispose();

    private readonly record struct Slot(long Offset, int Length, SourceError Error)
    {
        public static Slot Missing => new(0, 0, SourceError.NotFound);
    }
}
