namespace XView.Abstractions;

/// <summary>진행 중 미리보기를 캐시에 전달하는 계약이다.</summary>
public interface IDecodePreviewSink
{
    /// <summary>
    /// The sink takes ownership of ownedPreview and is responsible for returning it.
    /// </summary>
    void Publish(PixelBuffer ownedPreview, in DecodePreview preview);
}
