namespace XView.Core.Codecs;

public readonly record struct JpegScanLayout(bool IsProgressive, int FirstScanEnd)
{
    /// 점진 JPEG 가 아니거나 스캔 경계를 아직 찾지 못했다.
    public static JpegScanLayout None => default;

    /// <summary>
    /// A zero FirstScanEnd means the boundary was not found, so no preview can be cut.
    /// </summary>
    public bool HasFirstScan => IsProgressive && FirstScanEnd > 0;
}
