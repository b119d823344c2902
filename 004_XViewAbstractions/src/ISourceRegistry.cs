namespace XView.Abstractions;

/// <summary>어댑터 목록과 열기의 계약이다. 실제 조합 루트가 구현체를 넣는다.</summary>
public interface ISourceRegistry
{
    void Register(IPageSourceFactory factory, int priority);
    /// <summary>
    /// Tries the registered factories in priority order.
    /// </summary>
    ValueTask<OpenResult> OpenAsync(BookId id, string path, in OpenOptions options, CancellationToken ct);
}
