/*
 * A named factory that checks a source probe and opens a book from a path.
 */
namespace XView.Abstractions;

/// <summary>경로에 맞는 소스를 만드는 계약이다.</summary>
public interface IPageSourceFactory
{
    string Name { get; }

    bool CanOpen(in SourceProbe probe);

    ValueTask<OpenResult> OpenAsync(BookId id, string path, in OpenOptions options, CancellationToken ct);
}
