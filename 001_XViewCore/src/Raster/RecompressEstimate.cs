namespace XView.Core.Raster;

/// <summary>
/// 재압축 권유의 품질 사다리 한 단 추정치 — 품질, 예상 바이트 수와 그 반폭, PSNR, 그리고 실측값인지의 여부.
/// <see cref="Quality"/> 0 은 무손실을 뜻한다.
/// </summary>
public readonly record struct RecompressEstimate(int Quality, long Bytes, long HalfWidth, double Psnr, bool IsExact)
{
    /// <summary>이 추정을 무손실(quality 0)로 권하는가.</summary>
    public bool IsLossless => Quality == 0;
}

/// <summary>
/// 재압축 품질 사다리 상수.
/// </summary>
public static class RecompressQuality
{
    /// <summary>무손실을 뜻하는 품질 값.</summary>
    public const int Lossless = 0;

    /// <summary>추정할 품질 사다리 — 95 에서 30 까지 내려간다.</summary>
    public static ReadOnlySpan<int> Ladder => [95, 90, 80, 70, 60, 50, 40, 30];
}
