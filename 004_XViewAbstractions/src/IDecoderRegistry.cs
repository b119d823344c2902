namespace XView.Abstractions;

/// <summary>형식 목록과 조회의 계약이다. 실제 조합 루트가 구현체를 넣는다.</summary>
public interface IDecoderRegistry
{
    /// <summary>
    /// Higher or lower priority only decides the order in which candidates are tried.
    /// </summary>
    void Register(IImageDecoder decoder, int priority);
    /// <summary>
    /// The probe is checked against the header first, so the factory only runs when the probe
    /// matches.
    /// </summary>
    void RegisterLazy(string name, int priority, DecoderProbe probe, Func<IImageDecoder> factory);
    /// <summary>
    /// Fills the span with matching candidates and returns how many it wrote.
    /// </summary>
    int Resolve(ReadOnlySpan<byte> header, Span<IImageDecoder> candidates);
    IImageDecoder? Resolve(ReadOnlySpan<byte> header);
}
