/*
 * Gives the reader a book's pages: their sizes, leases on decoded pixels at a snapped quality,
 * priority for a visible window, and ready events drained since a version.
 */
namespace XView.Abstractions;

/// <summary>디코더와 렌더러 사이의 계약이다. 리더는 이 타입만 본다.</summary>
public interface IPageProvider : IAsyncDisposable
{
    BookId Book { get; }
    int PageCount { get; }
    BookReadiness Readiness { get; }

    int GetPageSizes(int startIndex, Span<PageSizeInfo> destination);
    int SizeRevision { get; }
    bool AreAllSizesKnown { get; }
    void RequestAllPageSizes();

    bool TryLease(int index, in PageQuality quality, out PixelLease lease);
    PageState GetPageState(int index);
    PageQuality SnapQuality(int index, int desiredWidth, int desiredHeight, bool allowLowerQuality);

    void Prioritize(in PageWindow window);

    long ContentVersion { get; }
    /// <summary>
    /// Copies ready events newer than sinceVersion into buffer and returns the version to pass on
    /// the next call.
    /// </summary>
    int DrainReady(long sinceVersion, Span<PageReadyEvent> buffer, out long newVersion, out bool overflowed);
    IDisposable SubscribeWake(Action wake);
}
