namespace XView.Abstractions;

/// <summary>
/// 캐시된 픽셀을 빌려 보는 뷰다. Dispose 가 슬롯을 소유자에게 돌려준다.
/// </summary>
public readonly struct PixelLease : IDisposable
{
    private readonly IPixelLeaseOwner? _owner;
    private readonly PixelBuffer? _buffer;
    private readonly int _slot;
    private readonly int _token;

    internal PixelLease(
        IPixelLeaseOwner owner, int slot, int token, PixelBuffer buffer,
        PageDimensions sourceSize, ImageOrientation orientation, bool isOpaque)
    {
        _owner = owner;
        _slot = slot;
        _token = token;
        _buffer = buffer;
        SourceSize = sourceSize;
        Orientation = orientation;
        IsOpaque = isOpaque;
    }

    /// <summary>빌린 픽셀의 너비다. 요청보다 작을 수 있다.</summary>
    public int Width => _buffer?.Width ?? 0;

    public int Height => _buffer?.Height ?? 0;

    public int Stride => _buffer?.Stride ?? 0;

    public PixelFormat Format => _buffer?.Format ?? default;

    public bool IsOpaque { get; }

    /// <summary>디코드 전 원본의 크기다.</summary>
    public PageDimensions SourceSize { get; }

    public ImageOrientation Orientation { get; }

    public ReadOnlySpan<byte> Pixels => _buffer is null ? default : _buffer.AsReadOnlySpan();

    /// <summary>
    /// A copy of the struct shares the slot and token, so a second release is rejected by the
    /// owner through the token rather than here.
    /// </summary>
    public void Dispose() => _owner?.ReleaseLease(_slot, _token);
}
