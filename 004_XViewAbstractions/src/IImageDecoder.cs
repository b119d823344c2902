/*
 * Every image decoder meets this contract: it checks a header, reads image info and plans from a
 * request, and Decode consumes the DecodePlan that TryPlan produces.
 */
namespace XView.Abstractions;

/// <summary>모든 디코더가 맞추는 인터페이스다.</summary>
public interface IImageDecoder
{
    string Name { get; }

    DecoderCapabilities Capabilities { get; }

    bool CanDecode(ReadOnlySpan<byte> header);

    bool TryReadInfo(ReadOnlySpan<byte> data, out ImageInfo info);

    bool TryPlan(ReadOnlySpan<byte> data, in DecodeRequest request, out DecodePlan plan);

    DecodeResult Decode(ReadOnlySpan<byte> data, in DecodePlan plan, IBufferPool pool, CancellationToken ct);
}
