namespace XView.Abstractions;

/// <summary>밴드 단위 디코드 계약이다. 전체 프레임 소유권 없이 일정량만 디코드한다.</summary>
public interface IBandImageDecoder
{
    /// <summary>
    /// Callers should check this before using band decoding on the data.
    /// </summary>
    bool SupportsBands(ReadOnlySpan<byte> data);
    DecodeResult DecodeBand(ReadOnlySpan<byte> data, in DecodePlan plan, in BandRequest band, IBufferPool pool, CancellationToken ct);
    /// <summary>
    /// The sink's bool return lets the receiver report back on each band that it writes.
    /// </summary>
    DecodeError DecodeAllBands(ReadOnlySpan<byte> data, in DecodePlan plan, int rowsPerBand, IBufferPool pool, IImageBandSink sink, CancellationToken ct);
}

/// <summary>밴드를 쓰는 대상이다.</summary>
public interface IImageBandSink
{
    /// <summary>
    /// top is the first row of this band within the full frame.
    /// </summary>
    bool Write(PixelBuffer band, int top);
}
