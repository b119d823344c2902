using XView.Core.Sources;

namespace XView.Core.Library;

/// <summary>
/// 책 이웃 캐시 — 스냅숏 하나와 그때의 확장자 설정을 들고 있다. 넘길 때마다 폴더를 새로 읽지 않는다.<para>
/// 맞는 스냅숏이 있으면 현재 자리만 옮겨 돌려준다. 확장자 설정이 다르거나 다른 폴더면
/// 다시 읽는다. 디스크를 바꾼 뒤에는 <see cref="Invalidate"/>로 비운다.</para></summary>
public sealed class BookNeighborhoodCache
{
    /// <summary>
    /// 캐시된 스냅숏이 맞으면 그 자리에서 현재만 바꿔 돌려주고, 아니면 폴더를 다시 읽는다.
    /// </summary>
    public ValueTask<BookNeighborhoodResult> GetAsync(
        string bookPath, FolderListExtensions extensions, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bookPath);
        ArgumentNullException.ThrowIfNull(extensions);
        // The snapshot is read once, so a concurrent Invalidate or Refresh cannot change it
        // between the checks below.
        Snapshot shot = Volatile.Read(in _snapshot);
        // The extension settings are compared by Equals. A snapshot built under other settings
        // could list a different set of books.
        if (shot is not null && shot.Extensions.Equals(extensions) && shot.Neighborhood.Covers(bookPath))
        {
            // A cache hit completes synchronously, with no folder read. Only the current position
            // moves.
            return ValueTask.FromResult(BookNeighborhoodResult.Ok(shot.Neighborhood.WithCurrent(bookPath)));
        }
        // 맞는 스냅숏이 없거나 확장자 설정이 다르면 다시 읽는다.
        return RefreshAsync(bookPath, extensions, ct);
    }

    /// <summary>폴더를 다시 읽고, 성공하면 스냅숏으로 저장한다.</summary>
    public async ValueTask<BookNeighborhoodResult> RefreshAsync(
        string bookPath, FolderListExtensions extensions, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(bookPath);
        ArgumentNullException.ThrowIfNull(extensions);
        BookNeighborhoodResult result = await SiblingBookScanner.ScanAsync(bookPath, extensions, ct).ConfigureAwait(false);
        // A failed scan leaves the previous snapshot in place, so an error does not discard a
        // still-valid list.
        if (result.IsSuccess)
        {
            // Concurrent refreshes do not lock. The last write wins, and the snapshot is replaced
            // as a whole.
            Volatile.Write(ref _snapshot, new Snapshot(result.Neighborhood, extensions));
        }
        return result;
    }

    /// <summary>스냅숏을 비운다 — 디스크의 목록이 바뀌었을 때 쓴다.</summary>
    public void Invalidate() => Volatile.Write(ref _snapshot, null);

    /// <summary>스냅숏과 그때의 확장자 설정.</summary>
    private sealed record Snapshot(BookNeighborhood Neighborhood, FolderListExtensions Extensions);

    private Snapshot _snapshot;
}
