namespace XView.Abstractions;

/// <summary>소스를 열 때의 선택이다.</summary>
/// <param name="FilenameCodePage">엔트리 이름 코드 페이지를 강제할 때만 값이 있다.</param>
/// <param name="MaxEntryBytes">0 이하면 기본값 256 MiB 다.</param>
/// <param name="MaxTotalBytes">0 이하면 기본값 8 GiB 다.</param>
public readonly record struct OpenOptions(
    string? Password = null,
    int? FilenameCodePage = null,
    long MaxEntryBytes = 0,
    long MaxTotalBytes = 0);
