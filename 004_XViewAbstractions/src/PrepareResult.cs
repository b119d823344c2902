namespace XView.Abstractions;

/// <summary>PrepareAsync(솔리드 추출 등)의 결과다.</summary>
public readonly record struct PrepareResult(SourceError Error, string? Detail)
{
    public static PrepareResult Ok => default;

    public bool IsSuccess => Error == SourceError.None;
}
