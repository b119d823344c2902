namespace XView.Abstractions;

/// <summary>페이지 바이트를 공급하는 형식별 어댑터의 계약이다.</summary>
public interface IPageSource : IAsyncDisposable, IPageBytesOwner
{
    BookId Id { get; }
    IReadOnlyList<PageEntry> Pages { get; }
    SourceCapabilities Capabilities { get; }
    FilenameEncodingInfo FilenameEncoding { get; }

    /// <summary>
    /// May use about EstimatedPrepareBytes of temporary storage.
    /// </summary>
    ValueTask<PrepareResult> PrepareAsync(IProgress<PrepareProgress> progress, CancellationToken ct);

    /// <summary>
    /// The caller must dispose the result so the pooled bytes go back to this source.
    /// </summary>
    ValueTask<PageBytes> ReadAsync(int index, CancellationToken ct);

    /// <summary>페이지 앞부분을 최대 maxBytes 만큼 읽는다.</summary>
    ValueTask<PageBytes> ReadHeaderAsync(int index, int maxBytes, CancellationToken ct);

    /// <summary>매니페스트 아래 상대 경로의 부가 파일을 읽는다. 표시 이미지 색인에 매핑하지 않는다.</summary>
    ValueTask<PageBytes> ReadSideFileAsync(string entryName, CancellationToken ct);
}
