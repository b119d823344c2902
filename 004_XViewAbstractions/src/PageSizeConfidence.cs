namespace XView.Abstractions;

/// <summary>값이 어디서 온 것인가.</summary>
public enum PageSizeConfidence
{
    /// <summary>
    /// Values are listed from least sure to most sure.
    /// </summary>
    Unknown,        // 아직 크기 없음(크기 표가 0 을 "없음"으로 읽는다)
    Estimated,      // 추정값
    HeaderScanned,  // 헤더 바이트를 이미 읽은 값
    Exact           // 디코드 후에만 확정
}
