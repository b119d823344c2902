namespace XView.Abstractions;

/// <summary>결정적인 디코드 실패 원인이다.</summary>
public enum DecodeError
{
    /// <summary>
    /// None marks success, and every other value names a reason for failure.
    /// </summary>
    None,
    Unsupported,          // 지원하지 않는 압축, 형식, 특성
    Corrupt,              // 구조적으로 깨진 입력
    Truncated,            // 끝이 잘림
    OutOfMemory,          // 할당 실패
    TooLarge,             // 허용한 프레임 크기 초과
    /// <summary>
    /// Canceled is reported as its own value, so a cooperative stop is not confused with corrupt
    /// input.
    /// </summary>
    Canceled,             // 협력 취소
    NativeFailure         // 네이티브 라이브러리 실패
}
