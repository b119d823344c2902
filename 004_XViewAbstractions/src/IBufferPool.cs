namespace XView.Abstractions;

/// <summary>픽셀 버퍼를 공급하는 풀이다.</summary>
public interface IBufferPool
{
    /// <summary>
    /// Rent and GetByteLength may round each row up to this alignment, so the byte length can be
    /// larger than width*4*height.
    /// </summary>
    int Alignment { get; }
    PixelBuffer Rent(int width, int height, PixelFormat format);
    bool TryRent(int width, int height, PixelFormat format, out PixelBuffer buffer);
    long GetByteLength(int width, int height, PixelFormat format);
    /// <summary>
    /// Lets callers skip a decode that would make the pool allocate more memory.
    /// </summary>
    bool CanRentWithoutGrowing(int width, int height, PixelFormat format);
    long BytesInUse { get; }
    long BytesPooled { get; }

    /// <summary>현재 풀에 보관 중인 바이트를 targetBytesPooled 이하로 줄이려 시도하고 해제된 바이트를 반환한다.</summary>
    long Trim(long targetBytesPooled);
}
