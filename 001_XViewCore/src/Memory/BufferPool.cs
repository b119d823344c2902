using System.Runtime.InteropServices;
using XView.Abstractions;

namespace XView.Core.Memory;

/// <summary>
/// 네이티브 메모리에 정렬해 잡은 픽셀 버퍼의 풀. 크기 등급마다 고정된 수의 슬롯에 반납된 슬랩을 보관해
/// 다시 빌려주고, 확보한 전체 바이트를 예산 안에 두려 한다.
/// </summary>
public sealed class BufferPool : IBufferPool, IPixelBufferOwner, IDisposable
{
    /// <summary>풀에 보관할 바이트의 권장 상한.</summary>
    public const long MaxPooledBytes = 64L * 1024 * 1024;

    private readonly long _budgetBytes;
    private readonly int _alignment;
    private readonly RentRegistry _registry;

    /// <summary>크기 등급당 슬롯 수.</summary>
    private const int SlotsPerClass = 8;

    /// <summary>크기 등급 수.</summary>
    private const int ClassCount = SizeClass.Count;

    /// <summary>단일 버퍼의 상한.</summary>
    private const long MaxBufferBytes = int.MaxValue;

    /// <summary>대여 장부의 초기 용량.</summary>
    private const int RegistryCapacityHint = 256;

    /// <summary>등급별 슬롯에 보관된 슬랩 포인터(0 = 빈 슬롯).</summary>
    private readonly nint[] _slabs = new nint[ClassCount * SlotsPerClass];

    private long _bytesInUse;
    private long _bytesPooled;
    private long _bytesCommitted;
    private volatile bool _disposed;

    /// <summary>64바이트 정렬로 풀을 만든다.</summary>
    public BufferPool(long budgetBytes) : this(budgetBytes, PixelBuffer.PreferredAlignment) { }

    /// <summary>지정한 예산과 정렬로 풀을 만든다.</summary>
    public BufferPool(long budgetBytes, int alignment)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(budgetBytes);
        if (alignment <= 0 || (alignment & (alignment - 1)) != 0)
            throw new ArgumentOutOfRangeException(nameof(alignment), alignment, "정렬은 2의 거듭제곱이어야 한다.");
        _budgetBytes = budgetBytes;
        _alignment = alignment;
        _registry = new RentRegistry(RegistryCapacityHint);
    }

    public int Alignment => _alignment;

    /// <summary>빌려준 버퍼의 바이트 합.</summary>
    public long BytesInUse => Interlocked.Read(ref _bytesInUse);

    /// <summary>풀에 보관 중인 슬랩의 바이트 합.</summary>
    public long BytesPooled => Interlocked.Read(ref _bytesPooled);

    /// <summary>네이티브로 확보한 슬랩의 바이트 합(대여 중 + 보관 중).</summary>
    public long BytesCommitted => Interlocked.Read(ref _bytesCommitted);

    public long GetByteLength(int width, int height, PixelFormat format)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        return (long)width * PixelBuffer.BytesPerPixel(format) * height;
    }

    /// <summary>
    /// 새로 확보하지 않고 보관 중인 슬랩으로 이 크기를 빌려줄 수 있는가.
    /// </summary>
    public bool CanRentWithoutGrowing(int width, int height, PixelFormat format)
    {
        var byteLength = GetByteLength(width, height, format);
        // Requests above the single-buffer cap, or with no size class, can never come from a
        // stored slab.
        var sizeClass = byteLength <= MaxBufferBytes ? SizeClass.IndexOf(byteLength) : SizeClass.NotPooled;
        if (sizeClass == SizeClass.NotPooled)
            return false;

        var start = sizeClass * SlotsPerClass;
        for (var i = start; i < start + SlotsPerClass; i++)
        {
            if (Volatile.Read(ref _slabs[i]) != 0)
                return true;
        }

        return false;
    }

    public PixelBuffer Rent(int width, int height, PixelFormat format)
    {
        // 예산을 넘어도 빌려준다.
        if (!TryRentCore(width, height, format, enforceBudget: false, out var buffer) || buffer is null)
        {
            throw new ArgumentException("요청한 크기가 단일 버퍼 상한(2GB)을 넘는다.", nameof(width));
        }

        return buffer;
    }

    /// <inheritdoc />
    public bool TryRent(int width, int height, PixelFormat format, out PixelBuffer buffer)
        => TryRentCore(width, height, format, enforceBudget: true, out buffer);

    /// <inheritdoc />
    public long Trim(long targetBytesPooled)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(targetBytesPooled);
        return TrimTo(targetBytesPooled);
    }

    /// <summary>
    /// 버퍼를 돌려받는다. 이 풀이 빌려준 것이 아니거나 이미 돌려받았으면 무시한다.
    /// 슬롯에 자리가 있으면 보관하고, 없거나 풀이 해제됐으면 네이티브 메모리를 놓는다.
    /// </summary>
    public void Release(PixelBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        // Removing the record is the single ownership check: a second Release of the same buffer
        // finds nothing and returns, so memory is never freed twice.
        if (!_registry.TryRemove(buffer, out var record))
            return;

        // Subtracts the requested bytes, matching what TryRentCore added; the slab may be larger
        // than this.
        Interlocked.Add(ref _bytesInUse, -record.ByteLength);

        // Unclassed buffers have no slots and always go back to native memory.
        if (!_disposed && record.ClassIndex != SizeClass.NotPooled && TryPush(record.ClassIndex, record.Pointer))
        {
            Interlocked.Add(ref _bytesPooled, record.SlabBytes);
            return;
        }

        unsafe { NativeMemory.AlignedFree((void*)record.Pointer); }

        // Committed bytes count the whole slab, which can be larger than the requested length.
        Interlocked.Add(ref _bytesCommitted, -record.SlabBytes);
    }

    /// <summary>아직 반납되지 않은 버퍼의 목록.</summary>
    public string DescribeLeaks() => _registry.Describe();

    /// <summary>
    /// 보관 중인 슬랩을 모두 놓는다. 이후 반납되는 버퍼는 보관하지 않고 바로 놓는다.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Freeing slabs that are still on loan stays with Release, which sees _disposed and frees
        // them instead of storing them.
        TrimTo(0);
    }

    /// <summary>버퍼 포인터가 정렬 단위에 맞는가.</summary>
    internal static unsafe bool IsAligned(PixelBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        return ((nint)buffer.UnsafePointer & (buffer.Alignment - 1)) == 0;
    }

    /// <summary>이 크기를 빌릴 때 실제로 확보되는 슬랩 바이트(등급이 없으면 요청 바이트 그대로).</summary>
    internal long GetSlabByteLength(int width, int height, PixelFormat format)
    {
        var byteLength = GetByteLength(width, height, format);
        var sizeClass = byteLength <= MaxBufferBytes ? SizeClass.IndexOf(byteLength) : SizeClass.NotPooled;
        return sizeClass != SizeClass.NotPooled ? SizeClass.BytesOf(sizeClass) : byteLength;
    }

    /// <summary>
    /// 대여의 본체 — 보관 중인 슬랩을 먼저 쓰고, 없으면 새로 확보한다.
    /// <paramref name="enforceBudget"/>가 true면 예산을 넘을 때 실패하고, false면 예산을 넘어도 확보한다.
    /// </summary>
    private unsafe bool TryRentCore(int width, int height, PixelFormat format, bool enforceBudget, out PixelBuffer? buffer)
    {
        buffer = null;
        ObjectDisposedException.ThrowIf(_disposed, this);

        var byteLength = GetByteLength(width, height, format);
        if (byteLength > MaxBufferBytes)
            return false;

        var sizeClass = SizeClass.IndexOf(byteLength);
        var slabBytes = sizeClass != SizeClass.NotPooled ? SizeClass.BytesOf(sizeClass) : byteLength;

        nint pointer = 0;
        var recycled = sizeClass != SizeClass.NotPooled && TryPop(sizeClass, out pointer);
        if (recycled)
        {
            // A reused slab moves from pooled to in use; committed bytes are unchanged because no
            // new memory is allocated.
            Interlocked.Add(ref _bytesPooled, -slabBytes);
        }
        else if (!TryCommit(byteLength, sizeClass, enforceBudget, out pointer))
        {
            return false;
        }

        var result = new PixelBuffer(this, (byte*)pointer, width, height, format, _alignment);
        // Records the slab size and class so Release can return the slab to the right size class
        // without recomputing them.
        _registry.Add(result, new RentRegistry.RentRecord(pointer, sizeClass, slabBytes, byteLength, null));
        Interlocked.Add(ref _bytesInUse, byteLength);

        buffer = result;
        return true;
    }

    /// <summary>
    /// 새 슬랩 확보: 예산을 넘게 되면 먼저 보관 중인 슬랩을 놓아 본다.
    /// </summary>
    private unsafe bool TryCommit(long byteLength, int sizeClass, bool enforceBudget, out nint pointer)
    {
        pointer = 0;
        var slabBytes = sizeClass != SizeClass.NotPooled ? SizeClass.BytesOf(sizeClass) : byteLength;

        if (Interlocked.Read(ref _bytesCommitted) + slabBytes > _budgetBytes)
        {
            // Frees just enough stored slabs to make room for this one, largest classes first, so
            // the stored bytes drop by about slabBytes.
            TrimTo(Math.Max(0, Interlocked.Read(ref _bytesPooled) - slabBytes));
            // When the budget is not enforced, the allocation goes ahead even if trimming was not
            // enough, so committed bytes can go over budget.
            if (enforceBudget && Interlocked.Read(ref _bytesCommitted) + slabBytes > _budgetBytes)
                return false;
        }

        // Committed bytes are reserved before allocating so concurrent commits see each other, and
        // the reservation is undone if allocation fails.
        Interlocked.Add(ref _bytesCommitted, slabBytes);
        try
        {
            pointer = (nint)NativeMemory.AlignedAlloc((nuint)slabBytes, (nuint)_alignment);
        }
        catch (OutOfMemoryException)
        {
            Interlocked.Add(ref _bytesCommitted, -slabBytes);
            throw;
        }

        return true;
    }

    /// <summary>등급의 슬롯에서 보관 중인 슬랩 하나를 꺼낸다.</summary>
    private bool TryPop(int sizeClass, out nint pointer)
    {
        var start = sizeClass * SlotsPerClass;
        for (var i = start; i < start + SlotsPerClass; i++)
        {
            var slab = Volatile.Read(ref _slabs[i]);
            // CompareExchange makes sure only one thread takes a slab even when several threads
            // find the same slot filled.
            if (slab != 0 && Interlocked.CompareExchange(ref _slabs[i], 0, slab) == slab)
            {
                pointer = slab;
                return true;
            }
        }

        pointer = 0;
        return false;
    }

    /// <summary>등급의 빈 슬롯에 슬랩을 보관한다. 빈 슬롯이 없으면 false.</summary>
    private bool TryPush(int sizeClass, nint slab)
    {
        var start = sizeClass * SlotsPerClass;
        for (var i = start; i < start + SlotsPerClass; i++)
        {
            // The slot is checked before the CompareExchange to skip full slots cheaply; the
            // CompareExchange is what claims the slot.
            if (Volatile.Read(ref _slabs[i]) == 0 && Interlocked.CompareExchange(ref _slabs[i], slab, 0) == 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// 큰 등급부터 보관 중인 슬랩을 놓아 보관 바이트를 <paramref name="targetBytesPooled"/> 이하로 줄이고, 놓은 바이트를 돌려준다.
    /// </summary>
    private unsafe long TrimTo(long targetBytesPooled)
    {
        long freed = 0;
        for (var sizeClass = ClassCount - 1; sizeClass >= 0; sizeClass--)
        {
            var slabBytes = SizeClass.BytesOf(sizeClass);
            var start = sizeClass * SlotsPerClass;
            for (var i = start; i < start + SlotsPerClass; i++)
            {
                // Checked before each slot, so trimming stops as soon as the target is reached,
                // even in the middle of a size class.
                if (Interlocked.Read(ref _bytesPooled) <= targetBytesPooled)
                    return freed;

                var slab = Volatile.Read(ref _slabs[i]);
                if (slab != 0 && Interlocked.CompareExchange(ref _slabs[i], 0, slab) == slab)
                {
                    NativeMemory.AlignedFree((void*)slab);
                    Interlocked.Add(ref _bytesPooled, -slabBytes);
                    Interlocked.Add(ref _bytesCommitted, -slabBytes);
                    freed += slabBytes;
                }
            }
        }

        return freed;
    }
}
