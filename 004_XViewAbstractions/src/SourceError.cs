namespace XView.Abstractions;

/// <summary>페이지 바이트 읽기 실패 원인이다.</summary>
public enum SourceError
{
    None,
    NotFound,
    Unsupported,      // 지원하지 않는 압축, 암호화 등
    Corrupt,
    Truncated,
    CrcMismatch,
    TooLarge,
    PasswordRequired,
    /// <summary>
    /// This points to temporary storage running out, not to a fault in the page data itself.
    /// </summary>
    NoSpace,          // 임시 저장 공간 부족
    IoFailure
}
