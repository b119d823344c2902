namespace XView.Core.Pipeline;

/// <summary><see cref="PageProvider"/>를 만들 때의 설정.</summary>
public sealed class PageProviderOptions
{
    /// <summary>
    /// 픽셀 메모리의 전체 상한(바이트). 기본은 이 기계의 메모리에 맞춘 값이다. 픽셀 캐시는 여기서 디코드 여유분을 뺀 몫을 쓴다.
    /// </summary>
    public long PixelBudgetBytes { get; set; } = PixelBudget.RecommendForMachine();
}
