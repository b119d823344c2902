/*
 * Serves the pages of an archive whose entries can be extracted one at a time. Page i is read
 * through _entryKeys[i], and side files are found through a lookup keyed by the normalized name.
 * Each read rents a reader from the owned pool, extracts one entry and returns the reader.
 * Successful results stay counted in _lifetime until Release. DisposeAsync marks the source
 * closed, waits for that count to reach zero, and only then disposes the pool.
 */
using System.Collections.Generic;
using XView.Abstractions;
using XView.Core.Archives;

namespace XView.Core.Sources;

/// <summary>
/// 항목을 하나씩 따로 풀 수 있는 묶음보기의 <see cref="IPageSource"/>.
/// </summary>
public sealed class NonSolidArchivePageSource : IPageSource, IPageBytesOwner
{
    private readonly ArchiveReaderPool _pool;
    private readonly PageBytesLifetime _lifetime = new();
    private readonly PageEntry[] _pages;
    private readonly string[] _entryKeys;
    /// <summary>
    /// This limit is passed to every reader.Read call.
    /// </summary>
    private readonly long _maxEntryBytes;
    private readonly Dictionary<string, string> _sideFiles;

    public BookId Id { get; }

    public IReadOnlyList<PageEntry> Pages => _pages;

    public SourceCapabilities Capabilities { get; } = new(true, false, 0, true);

    public FilenameEncodingInfo FilenameEncoding => UnicodeFromArchive;

    private static readonly FilenameEncodingInfo UnicodeFromArchive = new(Zip.FilenameEncodingDetector.Utf8CodePage, 1.0, IsExplicitOverride: false);

    internal NonSolidArchivePageSource(BookId id, ArchiveReaderPool ownedPool, ArchivePageList pageList, long maxEntryBytes)
    {
        Id = id;
        _pool = ownedPool;
        // _pages and _entryKeys are indexed in parallel.
        _pages = pageList.Pages;
        _entryKeys = pageList.EntryKeys;
        _maxEntryBytes = maxEntryBytes;
        _sideFiles = BuildSideFileLookup(pageList.SideFileKeys);
    }

    /// <summary>
    /// 정규화한 곁 파일 이름에서 항목 키로 가는 색인. 대소문자는 가리지 않는다.
    /// </summary>
    private static Dictionary<string, string> BuildSideFileLookup(string[] keys)
    {
        var lookup = new Dictionary<string, string>(keys.Length, StringComparer.OrdinalIgnoreCase);
        foreach (var key in keys)
        {
            // 정규화 결과가 같은 이름이 여럿이면 먼저 본 것을 둔다.
            lookup.TryAdd(EntryPathNormalizer.Normalize(key), key);
        }

        return lookup;
    }

    public ValueTask<PrepareResult> PrepareAsync(IProgress<PrepareProgress>? progress, CancellationToken ct)
    {
        // When cancellation is already requested, a canceled task is returned rather than thrown.
        if (ct.IsCancellationRequested)
        {
            return ValueTask.FromCanceled<PrepareResult>(ct);
        }

        // 항목마다 따로 풀리므로 미리 풀 것이 없다. 항목 수만 보고한다.
        progress?.Report(new PrepareProgress(_pages.Length, _pages.Length, 0, 0));
        return ValueTask.FromResult(PrepareResult.Ok);
    }

    public ValueTask<PageBytes> ReadAsync(int index, CancellationToken ct)
    {
        // The uint cast catches negative and too-large indexes in one compare: -1 becomes
        // 4294967295.
        if ((uint)index >= (uint)_pages.Length)
        {
            return ValueTask.FromResult(PageBytes.Fail(index, SourceError.NotFound, "페이지 번호가 범위를 벗어난다"));
        }

        // maxBytes 0 requests the full entry.
        return new ValueTask<PageBytes>(ReadEntry(_entryKeys[index], index, maxBytes: 0, ct));
    }

    public ValueTask<PageBytes> ReadHeaderAsync(int index, int maxBytes, CancellationToken ct)
    {
        if ((uint)index >= (uint)_pages.Length)
        {
            return ValueTask.FromResult(PageBytes.Fail(index, SourceError.NotFound, "페이지 번호가 범위를 벗어난다"));
        }

        // Because 0 means a full read here, a header request of 0 or less is rejected so it cannot
        // turn into a whole-entry read.
        if (maxBytes <= 0)
        {
            return ValueTask.FromResult(PageBytes.Fail(index, SourceError.NotFound, "요청 길이가 0 이하다"));
        }

        return new ValueTask<PageBytes>(ReadEntry(_entryKeys[index], index, maxBytes, ct));
    }

    public ValueTask<PageBytes> ReadSideFileAsync(string entryName, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entryName);

        if (!_sideFiles.TryGetValue(EntryPathNormalizer.Normalize(entryName), out var key))
        {
            return ValueTask.FromResult(PageBytes.Fail(-1, SourceError.NotFound, entryName));
        }

        // Side files have no page number, so -1 is used as the index, and they are always read in
        // full.
        return new ValueTask<PageBytes>(ReadEntry(key, pageIndex: -1, maxBytes: 0, ct));
    }

    private PageBytes ReadEntry(string key, int pageIndex, int maxBytes, CancellationToken ct)
    {
        // A cancelled read throws before acquiring, so there is nothing to release.
        ct.ThrowIfCancellationRequested();

        // The acquisition is taken before renting a reader. DisposeAsync cannot dispose the pool
        // until it is released, which makes this read safe.
        if (!_lifetime.TryAcquire())
        {
            return PageBytes.Fail(pageIndex, SourceError.IoFailure, "소스가 이미 닫혔다");
        }

        var retain = false;
        PooledArchiveReader? reader = null;
        try
        {
            reader = _pool.Rent();
            var outcome = reader.Read(key, maxBytes, _maxEntryBytes, ct);
            if (!outcome.IsSuccess)
            {
                // retain is still false, so the finally block releases the acquisition.
                return PageBytes.Fail(pageIndex, outcome.Error, key);
            }

            // 성공한 읽기는 빌림을 PageBytes 에 넘기고, Release 가 그 빌림을 푼다.
            retain = true;
            // The returned PageBytes names this source as its owner, and its later Release drops
            // the count taken above.
            return new PageBytes(this, pageIndex, new ReadOnlyMemory<byte>(outcome.Buffer, 0, outcome.Length), false);
        }
        catch (Exception ex) when (ArchiveFailureMap.IsExpected(ex))
        {
            return PageBytes.Fail(pageIndex, ArchiveFailureMap.ToSourceError(ex), ex.Message);
        }
        finally
        {
            if (reader is not null)
            {
                // The reader goes back to the pool on success, failure and exception alike.
                _pool.Return(reader);
            }

            // 넘기지 못한 빌림은 여기서 풀어 드레인이 막히지 않게 한다.
            if (!retain)
            {
                _lifetime.Release();
            }
        }
    }

    public void Release(PageBytes bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        // Each call drops the count by one, so it must pair with exactly one successful read.
        _lifetime.Release();
    }

    public async ValueTask DisposeAsync()
    {
        // Marking the source closed makes any later TryAcquire fail, so no new read can rent from
        // the pool once it is being disposed.
        await _lifetime.WaitForDrainAsync().ConfigureAwait(false);

        // 빌림이 모두 돌아온 뒤에 소스가 소유한 풀을 닫는다.
        _pool.Dispose();
    }
}
