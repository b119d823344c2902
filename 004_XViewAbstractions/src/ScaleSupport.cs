namespace XView.Abstractions;

/// <summary>축소 지원 방식이다.</summary>
public enum ScaleSupport
{
    None,
    /// <summary>
    /// Discrete means only fixed steps, such as 1/2 or 1/4, are available.
    /// </summary>
    Discrete,     // 고정 단계만
    Continuous    // 임의 비율
}
