using WinRT;
using Windows.Storage.Streams;
using Buffer = Windows.Storage.Streams.Buffer;

namespace XView.Render.Backend.Win2D;

/// <summary>
/// CPU에서 조각을 복사해 넣을 업로드 버퍼.
/// </summary>
internal sealed class Win2DUploadStaging
{
    private Buffer _buffer;
    private unsafe byte* _pointer;
    private uint _capacity;

    /// <summary>지금 쥐고 있는 버퍼 크기.</summary>
    public long CapacityBytes => _capacity;

    public unsafe IBuffer Fill(ReadOnlySpan<byte> pixels, int stride, in TileRect tile)
    {
        long byteCount = tile.ByteLength;
        // Tiles of zero size or of more than int.MaxValue bytes are rejected, because a span
        // cannot address more.
        if (byteCount <= 0 || byteCount > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(tile), byteCount, "조각 크기가 버퍼 한 개로 표현할 수 없다.");
        }

        var buffer = Ensure((uint)byteCount);
        TileCopy.Copy(pixels, stride, tile, new Span<byte>(_pointer, (int)byteCount));

        // 조각 하나가 쓰는 만큼만 채워야 CanvasBitmap 가 이전 조각을 다시 읽지 않는다.
        buffer.Length = (uint)byteCount;
        return buffer;
    }

    private unsafe Buffer Ensure(uint byteCount)
    {
        // The buffer is reused whenever it is already large enough. It never shrinks.
        if (_buffer is not null && _capacity >= byteCount)
        {
            return _buffer;
        }

        // 페이지를 넘겨 다니며 여는 동안 매번 새로 만들지 않도록 용량을 2배씩 불린다.
        uint capacity = Math.Max(byteCount, _capacity == 0 ? byteCount : _capacity * 2);
        var buffer = new Buffer(capacity);

        _buffer = buffer;
        _capacity = capacity;
        // The pointer is refreshed together with the buffer, so Fill always writes into the
        // current one.
        _pointer = BufferByteAccess.PointerOf(buffer);
        return buffer;
    }
}
