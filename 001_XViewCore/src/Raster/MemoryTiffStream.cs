/*
 * In-memory TiffStream for LibTiff.Net that reads, writes and seeks over a growable array. It
 * keeps the position separate from the logical length. A write past the capacity grows the array
 * to at least twice its size. Buffer is valid up to Length, and Close does nothing, so the bytes
 * stay readable after LibTiff closes the stream.
 */
using BitMiracle.LibTiff.Classic;

namespace XView.Core.Raster;

/// <summary>
/// LibTiff.Net 이 파일 대신 읽고 쓰는 메모리 바이트열.
/// 쓰다가 모자라면 두 배로 늘려 되풀이되는 늘림을 줄인다.
/// </summary>
internal sealed class MemoryTiffStream : TiffStream
{
    /// <summary>
    /// Reserve replaces this array when it grows, so a Buffer reference taken before a write can
    /// point to the old array.
    /// </summary>
    private byte[] _bytes;
    private long _position;
    /// <summary>
    /// The high-water mark of writes, or the length given to the constructor. It is independent of
    /// the array's capacity.
    /// </summary>
    private long _length;

    public MemoryTiffStream(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _bytes = new byte[capacity];
    }

    public MemoryTiffStream(byte[] bytes, long length)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, bytes.Length);

        _bytes = bytes;
        _length = length;
    }

    /// <summary>바이트를 담은 배열 — <see cref="Length"/>까지가 쓴 자료다.</summary>
    public byte[] Buffer => _bytes;

    public long Length => _length;

    public override int Read(object clientData, byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        // Copies only the bytes left before _length. With length 100, position 90 and count 32, it
        // copies 10; at or past the end, it copies 0.
        int copied = (int)Math.Min(count, Math.Max(0L, _length - _position));
        Array.Copy(_bytes, _position, buffer, offset, copied);
        _position += copied;
        return copied;
    }

    public override void Write(object clientData, byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        // Grows the array before copying. With capacity 64, position 60 and count 10, the array
        // needs 70 bytes and grows to 128.
        Reserve(_position + count);
        Array.Copy(buffer, offset, _bytes, _position, count);
        _position += count;

        if (_position > _length)
        {
            _length = _position;
        }
    }

    public override long Seek(object clientData, long offset, SeekOrigin origin)
    {
        // The new position is not checked against the length. A later Write there extends _length.
        _position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            _ => _length + offset,
        };

        return _position;
    }

    public override void Close(object clientData)
    {
    }

    public override long Size(object clientData) => _length;

    private void Reserve(long needed)
    {
        if (needed <= _bytes.Length)
        {
            return;
        }

        long grown = Math.Max(needed, _bytes.Length * 2L);
        // The checked cast throws OverflowException when the grown size exceeds the int range.
        Array.Resize(ref _bytes, checked((int)grown));
    }
}
