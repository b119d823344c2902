namespace XView.Core.Codecs;

/// <summary>
/// Scan structure of a JPEG's DCT-based frame, declared by its Start-of-Frame marker.
/// </summary>
/// <remarks>
/// A progressive JPEG carries each coefficient scan it has received the moment that scan has been
/// decoded, provided the decoder surfaces partial scans. A sequential JPEG delivers nothing until
/// it is entirely decoded, so its preview is identical to its result and offering one would only
/// pay for the same frame twice.
/// </remarks>
public enum JpegScanMode
{
    /// <summary>
    /// Neither scan mode could be determined, so the JPEG is given no progressive preview.
    /// </summary>
    Unknown = 0,
    Sequential = 1,
    /// <summary>
    /// This is the only mode for which a partial-scan preview shows something sooner than the final
    /// result.
    /// </summary>
    Progressive = 2,
}
