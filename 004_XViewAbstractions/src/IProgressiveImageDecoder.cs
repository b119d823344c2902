namespace XView.Abstractions;

/// <summary>진행 중 미리보기가 가능한 디코더가 구현한다.</summary>
public interface IProgressiveImageDecoder
{
    /// <summary>미리보기는 조건이 맞고 진전이 있을 때만 전달한다. 최종 결과는 별도로 반환한다.</summary>
    DecodeResult DecodeProgressive(ReadOnlySpan<byte> data, in DecodePlan plan, IBufferPool pool, IDecodePreviewSink sink, CancellationToken ct);
}
