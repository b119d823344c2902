namespace XView.Core.Library;

/// <summary>
/// 책 이웃이 보는 출처 하나.<para>
/// 파일 시스템에 닿지 않는 값 형식이다. 크기와 갱신 시점을 스캔 시점에 받아 들고 간다.</para>
/// </summary>
public sealed record BookEntry(string Name, bool IsDirectory, DateTime LastWriteUtc, long SizeBytes)
{
    /// <summary>
    /// 이름만 채운 파일 항목.<para>
    /// 크기와 시점은 기본값이다. 이름 정렬에서는 그대로 맞고, 날짜·크기 정렬이면
    /// 자리가 달라질 수 있지만 오류는 없다.</para>
    /// </summary>
    public static BookEntry File(string name)
        => new(name, IsDirectory: false, LastWriteUtc: default, SizeBytes: 0);
}
