namespace XView.Abstractions;

/// <summary>팩토리가 열 수 있는지 판단하는 경로와 머리 바이트다.</summary>
public readonly ref struct SourceProbe
{
    public ReadOnlySpan<char> Path { get; init; }

    public ReadOnlySpan<byte> Header { get; init; }

    public bool IsDirectory { get; init; }

    /// <summary>파일 길이다. 모르면 -1 이다.</summary>
    public long Length { get; init; }
}
