using System.Threading;

namespace XView.Abstractions;

/// <summary>배열이나 글꼴에 연결되지 않은 비관리 픽셀의 원시 배치다.</summary>
public sealed unsafe class PixelBuffer : IDisposable
{
    /// <summary>배치 시작 주소의 정렬 요청 바이트 수다.</summary>
    public const int PreferredAlignment = 64;

    /// <summary>
    /// Null marks the buffer as disposed, and Dispose swaps it atomically so only one caller
    /// releases.
    /// </summary>
    private IPixelBufferOwner? _owner;
    private byte* _pointer;

    internal PixelBuffer(
        IPixelBufferOwner owner, byte* pointer, int width, int height, PixelFormat format, int alignment)
    {
        _owner = owner;
        _pointer = pointer;
        Width = width;
        Height = height;
        Format = format;
        Alignment = alignment;
        // Rows are packed with no padding, so Stride is width times pixel size; 1920 wide in BGRA
        // gives 7680 bytes. The int product can overflow for very wide rows.
        Stride = width * BytesPerPixel(format);
    }

    /// <summary>검증된 시작 주소 정렬 바이트 수다.</summary>
    public int Alignment { get; }

    /// <summary>픽셀 너비다.</summary>
    public int Width { get; }

    /// <summary>픽셀 높이다.</summary>
    public int Height { get; }

    /// <summary>한 줄의 바이트 폭이다.</summary>
    public int Stride { get; }

    /// <summary>픽셀 배치 형식이다.</summary>
    public PixelFormat Format { get; }

    /// <summary>저장소 크기의 64비트 값이다.</summary>
    public long ByteLength => (long)Stride * Height;

    /// <summary>해제된 전경 여부다.</summary>
    public bool IsDisposed => _owner is null;

    /// <summary>플랫폼 그리기 또는 점유 호출이 일시 고정하는 국소 주소다.</summary>
    public byte* UnsafePointer => _pointer;

    /// <summary>관리 해독 뒤 한 번에 저장소를 조작하기 위한 읽기 쓰기 뷰다(32비트로는 수 기가바이트 배치에 사용할 수 없음).</summary>
    public Span<byte> AsSpan() => new(_pointer, checked((int)ByteLength));

    /// <summary>점유 또는 보기 호출을 위한 읽기 전용 뷰다(32비트로는 수 기가바이트 배치에 사용할 수 없음).</summary>
    public ReadOnlySpan<byte> AsReadOnlySpan() => new(_pointer, checked((int)ByteLength));

    /// <summary>한 줄 전체를 빌린다.</summary>
    public Span<byte> RowSpan(int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);
        // Offset is computed in long so y times Stride past the int range still addresses the
        // right row.
        return new Span<byte>(_pointer + ((long)y * Stride), Stride);
    }

    /// <summary>알려진 형식별 픽셀 한 칸의 바이트 수다.</summary>
    public static int BytesPerPixel(PixelFormat format) => format switch
    {
        PixelFormat.Bgra32Premul => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    /// <summary>열린 수명 임대를 단 한 번 해제하는 멱등 호출이다.</summary>
    public void Dispose()
    {
        // Exchange makes disposal run once even when called concurrently; later calls see null and
        // return.
        var owner = Interlocked.Exchange(ref _owner, null);
        if (owner is null)
        {
            return;
        }

        // Clearing the pointer before release means later span calls point at null, not freed
        // memory.
        _pointer = null;
        // The owner gets its memory back exactly once, from whichever call won the exchange.
        owner.Release(this);
        GC.SuppressFinalize(this);
    }
}
