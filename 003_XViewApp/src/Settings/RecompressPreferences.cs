namespace XView.App.Settings;

/// <summary>'다시 압축'의 마지막 사용자 결정.</summary>
/// <remarks>
/// 교체는 원본을 지우는 한 방향 작업이라 창을 다시 띄울 때 이전 값으로
/// 시작한다. 새 판 저장 지시는 세션 상태라 어디에도 남기지 않는다.
/// </remarks>
public sealed record RecompressPreferences
{
    /// <summary>마지막 JPEG 화질. <c>null</c>이면 기본값으로 시작한다.</summary>
    public int? LastQuality { get; set; }
}
