namespace XView.Abstractions;

/// <summary>버퍼 픽셀 포맷이다. 표시 경로의 단일 포맷은 Bgra32Premul이다.</summary>
public enum PixelFormat
{
    /// <summary>
    /// Pools and decoders currently produce only this one format.
    /// </summary>
    Bgra32Premul
}
