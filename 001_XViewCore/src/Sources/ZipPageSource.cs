/*
 * Serves page bytes for a book stored in a ZIP archive, reading entries from an owned file handle
 * through the parsed central-directory index. Page numbers map to entry indices in sorted page
 * order, and side files are looked up by normalized, case-insensitive name. Every read first
 * acquires a hold on _lifetime. A successful read passes that hold to the returned PageBytes, to
 * be given back through Release. DisposeAsync awaits WaitForDrainAsync on that lifetime before
 * closing the handle.
 */
using Microsoft.Win32.SafeHandles;
using XView.Abstractions;
using XView.Core.Zip;

namespace XView.Core.Sources;

public sealed class ZipPageSource : IPageSource, IAsyncDisposable, IPageBytesOwner
{
    private readonly SafeFileHandle _handle;
    private readonly ZipEntryIndex _index;
    private readonly PageEntry[] _pages;
    /// <summary>
    /// _pageToEntry[i] is the entry index of page i.
    /// </summary>
    private readonly int[] _pageToEntry;
    private readonly Dictionary<string, int> _entryByName;
    private readonly long _maxEntryBytes;
    private readonly PageBytesLifetime _lifetime = new PageBytesLifetime();

    public SourceCapabilities Capabilities { get; } = new SourceCapabilities(true, false, 0L, true);

    internal ZipPageSource(
        BookId id,
        SafeFileHandle ownedHandle,
        ZipEntryIndex index,
        ZipPageList pageList,
        long maxEntryBytes)
    {
        Id = id;
        _handle = ownedHandle;
        _index = index;
        _pages = pageList.Pages;
        _pageToEntry = pageList.EntryIndices;
        _maxEntryBytes = maxEntryBytes;
        _entryByName = BuildNameLookup(index);
    }

    public BookId Id { get; }

    public IReadOnlyList<PageEntry> Pages
    {
        get { return _pages; }
    }

    public FilenameEncodingInfo FilenameEncoding
    {
        get { return _index.FilenameEncoding; }
    }

    public ZipEntryIndex Index
    {
        get { return _index; }
    }

    /// <summary>
    /// All indexing happened before construction, so this reports every page done and succeeds at
    /// once.
    /// </summary>
    public ValueTask<PrepareResult> PrepareAsync(IProgress<PrepareProgress> progress, CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return ValueTask.FromCanceled<PrepareResult>(ct);
        }

        if (progress != null)
        {
            progress.Report(new PrepareProgress(_pages.Length, _pages.Length, 0L, 0L));
        }

        return new ValueTask<PrepareResult>(PrepareResult.Ok);
    }

    public ValueTask<PageBytes> ReadAsync(int index, CancellationToken ct)
    {
        // The uint cast folds the negative check into one comparison: -1 becomes 4294967295 and
        // fails.
        if ((uint)index >= (uint)_pages.Length)
        {
            return new ValueTask<PageBytes>(PageBytes.Fail(index, SourceError.NotFound, "페이지 번호가 범위를 벗어난다"));
        }

        return ReadEntryAsync(_pageToEntry[index], index, ct);
    }

    public ValueTask<PageBytes> ReadHeaderAsync(int index, int maxBytes, CancellationToken ct)
    {
        if ((uint)index >= (uint)_pages.Length)
        {
            return new ValueTask<PageBytes>(PageBytes.Fail(index, SourceError.NotFound, "페이지 번호가 범위를 벗어난다"));
        }

        if (maxBytes <= 0)
        {
            return new ValueTask<PageBytes>(PageBytes.Fail(index, SourceError.NotFound, "요청 길이가 0 이하다"));
        }

        return ReadPrefixAsync(_pageToEntry[index], index, maxBytes, ct);
    }

    public ValueTask<PageBytes> ReadSideFileAsync(string entryName, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entryName);
        string normalized = EntryPathNormalizer.Normalize(entryName);
        if (!_entryByName.TryGetValue(normalized, out int entryIndex))
        {
            // Side-file results carry page index -1 because they belong to no page.
            return new ValueTask<PageBytes>(PageBytes.Fail(-1, SourceError.NotFound, entryName));
        }

        return ReadEntryAsync(entryIndex, -1, ct);
    }

    /// <summary>
    /// Gives back the hold taken when the PageBytes was built; the bytes themselves are only
    /// null-checked.
    /// </summary>
    public void Release(PageBytes bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        _lifetime.Release();
    }

    public async ValueTask DisposeAsync()
    {
        await _lifetime.WaitForDrainAsync().ConfigureAwait(false);
        _handle.Dispose();
    }

    private async ValueTask<PageBytes> ReadEntryAsync(int entryIndex, int pageIndex, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The hold is taken before touching the handle, so DisposeAsync waits for this read; if it
        // cannot be taken, the read fails as closed.
        if (!_lifetime.TryAcquire())
        {
            return PageBytes.Fail(pageIndex, SourceError.IoFailure, "소스가 이미 닫혔다");
        }

        // handedOver means the hold now belongs to the returned PageBytes; every other exit,
        // including exceptions, releases it in finally.
        bool handedOver = false;
        try
        {
            ZipEntry entry = _index.Entries[entryIndex];
            SourceError error = Validate(entry);
            if (error != SourceError.None)
            {
                return PageBytes.Fail(pageIndex, error, entry.Name);
            }

            // Empty entries skip all file access but still carry the hold, so callers release them
            // like any other page.
            if (entry.UncompressedSize == 0L)
            {
                handedOver = true;
                return new PageBytes(this, pageIndex, ReadOnlyMemory<byte>.Empty, false);
            }

            long dataOffset = await ResolveDataOffsetAsync(entry, ct).ConfigureAwait(false);
            if (dataOffset < 0L)
            {
                return PageBytes.Fail(pageIndex, SourceError.Unsupported, entry.Name);
            }

            // Validate has already capped the size at int.MaxValue, so this cast cannot overflow.
            int length = (int)entry.UncompressedSize;
            byte[] buffer = GC.AllocateUninitializedArray<byte>(length);
            SourceError read = await ZipEntryDataReader.ReadFullAsync(
                _handle, entry, dataOffset, _index.ArchiveLength, buffer, ct).ConfigureAwait(false);
            if (read != SourceError.None)
            {
                return PageBytes.Fail(pageIndex, read, entry.Name);
            }

            handedOver = true;
            return new PageBytes(this, pageIndex, buffer, false);
        }
        catch (IOException ex)
        {
            return PageBytes.Fail(pageIndex, SourceError.IoFailure, ex.Message);
        }
        finally
        {
            if (!handedOver)
            {
                _lifetime.Release();
            }
        }
    }

    private async ValueTask<PageBytes> ReadPrefixAsync(int entryIndex, int pageIndex, int maxBytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!_lifetime.TryAcquire())
        {
            return PageBytes.Fail(pageIndex, SourceError.IoFailure, "소스가 이미 닫혔다");
        }

        bool handedOver = false;
        try
        {
            ZipEntry entry = _index.Entries[entryIndex];
            // Prefix reads check encryption but not the size limits, because at most maxBytes are
            // read.
            if (entry.IsEncrypted)
            {
                return PageBytes.Fail(pageIndex, SourceError.PasswordRequired, entry.Name);
            }

            long dataOffset = await ResolveDataOffsetAsync(entry, ct).ConfigureAwait(false);
            if (dataOffset < 0L)
            {
                return PageBytes.Fail(pageIndex, SourceError.Unsupported, entry.Name);
            }

            // Takes the smaller of maxBytes and the entry size, with a negative size counted as 0:
            // maxBytes 4096 with a 1000-byte entry gives 1000.
            int length = (int)Math.Min((long)maxBytes, entry.UncompressedSize < 0L ? 0L : entry.UncompressedSize);
            byte[] buffer = GC.AllocateUninitializedArray<byte>(length);
            int read = await ZipEntryDataReader.ReadPrefixAsync(
                _handle, entry, dataOffset, _index.ArchiveLength, buffer, ct).ConfigureAwait(false);
            if (read <= 0)
            {
                return PageBytes.Fail(pageIndex, SourceError.Truncated, entry.Name);
            }

            handedOver = true;
            // The result is sliced to the bytes actually read, which can be fewer than the buffer
            // length.
            return new PageBytes(this, pageIndex, new ReadOnlyMemory<byte>(buffer, 0, read), false);
        }
        catch (IOException ex)
        {
            return PageBytes.Fail(pageIndex, SourceError.IoFailure, ex.Message);
        }
        finally
        {
            if (!handedOver)
            {
                _lifetime.Release();
            }
        }
    }

    private ValueTask<long> ResolveDataOffsetAsync(ZipEntry entry, CancellationToken ct)
    {
        // The central-directory offset is shifted by EntryOffsetAdjustment before the local header
        // is read.
        return ZipLocalHeaderReader.ResolveDataOffsetAsync(
            _handle,
            entry.LocalHeaderOffset + _index.EntryOffsetAdjustment,
            _index.ArchiveLength,
            ct);
    }

    private SourceError Validate(ZipEntry entry)
    {
        if (entry.IsEncrypted)
        {
            return SourceError.PasswordRequired;
        }

        // Negative sizes, sizes over the configured cap, and sizes too big for one array all
        // report TooLarge.
        if (entry.UncompressedSize < 0L
            || entry.UncompressedSize > _maxEntryBytes
            || entry.UncompressedSize > int.MaxValue)
        {
            return SourceError.TooLarge;
        }

        return SourceError.None;
    }

    private static Dictionary<string, int> BuildNameLookup(ZipEntryIndex index)
    {
        Dictionary<string, int> map = new Dictionary<string, int>(index.Entries.Count, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < index.Entries.Count; i++)
        {
            string name = index.Entries[i].Name;
            // Empty names and names ending in '/' are left out. Among names that normalize the
            // same, TryAdd keeps the first entry.
            if (name.Length > 0 && name[name.Length - 1] != '/')
            {
                map.TryAdd(EntryPathNormalizer.Normalize(name), i);
            }
        }

        return map;
    }
}
