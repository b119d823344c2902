/*
 * Detects 7z archives by their six-byte signature or by a .7z or .cb7 extension, turns away
 * numbered volume parts, and hands every other open to ArchiveSourceOpener. SolidArchivePageSource
 * serves pages, and side files that have a slot, from a SpillStore. That store is filled by one
 * extraction task, which PrepareAsync starts and then shares between callers. Each successful read
 * takes a count from _lifetime, and Release gives it back. DisposeAsync waits until every count is
 * returned before it disposes the store.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using XView.Abstractions;
using XView.Core.Archives;

namespace XView.Core.Sources;

/// <summary>
/// LZMA·PPMd·BCJ 압축의 단일 7z 아카이브를 여는 팩토리다.
///
/// 파일명은 인코딩 정보를 담지 않는다. 이름은 UTF-8 로 해독돼 Unicode 로 보고한다.
/// </summary>
public sealed class SevenZipPageSourceFactory : IPageSourceFactory
{
    /// <summary>
    /// A value for SourceRegistry.Register, which tries higher priorities first.
    /// </summary>
    public const int RecommendedPriority = 100;

    public string Name => "7z";

    /// <summary>
    /// A signature match wins. A header that ArchiveSignatures.IsForeign recognises is rejected
    /// even when the file is named .7z. A short or unknown header falls back to the extension, so a
    /// 3-byte file named a.7z is accepted.
    /// </summary>
    public bool CanOpen(in SourceProbe probe)
    {
        if (probe.IsDirectory) return false;

        var header = probe.Header;
        if (header.Length >= SevenZipSignature.Length)
        {
            if (header.StartsWith(SevenZipSignature)) return true;
            if (ArchiveSignatures.IsForeign(header)) return false;
        }

        return HasSevenZipExtension(probe.Path);
    }

    public ValueTask<OpenResult> OpenAsync(
        BookId id,
        string path,
        in OpenOptions options,
        CancellationToken ct)
    {
        // A null or empty path throws before the volume check runs.
        ArgumentException.ThrowIfNullOrEmpty(path);

        // 분할 볼륨은 지원하지 않는다.
        return IsVolumePart(path.AsSpan())
            ? new ValueTask<OpenResult>(
                OpenResult.Fail(OpenError.UnsupportedMultiVolume, "분할 7z 는 지원하지 않습니다"))
            : ArchiveSourceOpener.OpenAsync(ArchiveFormat.SevenZip, id, path, options, ct);
    }

    /// <summary>
    /// CanOpen needs at least these six header bytes before it compares against them.
    /// </summary>
    private static ReadOnlySpan<byte> SevenZipSignature => [(byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C];

    /// <summary>
    /// The comparison ignores case, so BOOK.CB7 matches.
    /// </summary>
    private static bool HasSevenZipExtension(ReadOnlySpan<char> path) =>
        path.EndsWith(".cb7", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".7z", StringComparison.OrdinalIgnoreCase);

    /// <summary>분할 볼륨 파트 번호 (".001" 등) 인지 본다.</summary>
    private static bool IsVolumePart(ReadOnlySpan<char> path)
    {
        var dot = path.LastIndexOf('.');
        // Only an extension of exactly three characters after the last dot qualifies. "a.7z.001"
        // passes, "a.7z" has two characters and fails, and a path with no dot fails.
        if (dot < 0 || path.Length - dot - 1 != 3) return false;

        var extension = path[(dot + 1)..];
        // Any three ASCII digits count, so "a.zip.123" is also treated as a volume part.
        return char.IsAsciiDigit(extension[0]) && char.IsAsciiDigit(extension[1]) && char.IsAsciiDigit(extension[2]);
    }
}

/// <summary>
/// 닫힌 솔리드 압축(7z·RAR) 아카이브의 페이지 소스다.
/// </summary>
public sealed class SolidArchivePageSource : IPageSource, IPageBytesOwner
{
    /// <summary>
    /// Every instance reports the same UTF-8 code page with confidence 1.0, not marked as an
    /// explicit override.
    /// </summary>
    private static readonly FilenameEncodingInfo UnicodeFromArchive = new(Zip.FilenameEncodingDetector.Utf8CodePage, 1.0, IsExplicitOverride: false);

    private readonly ArchiveFormat _format;
    private readonly string _path;
    private readonly OpenOptions _options;
    private readonly SolidExtractionPlan _plan;
    private readonly SpillStore _store;
    /// <summary>사이드 파일 읽기에만 필요하다.</summary>
    private readonly Dictionary<string, int>? _sideFileSlots;
    /// <summary>
    /// Counts the PageBytes handed out and not yet released, so that disposal can wait for them.
    /// </summary>
    private readonly PageBytesLifetime _lifetime = new();
    private readonly Lock _prepareGate = new();
    /// <summary>
    /// Holds the single extraction task, and is read and replaced only under _prepareGate.
    /// </summary>
    private Task<PrepareResult>? _prepare;

    internal SolidArchivePageSource(
        BookId id,
        ArchiveFormat format,
        string path,
        in OpenOptions options,
        ArchivePageList pageList,
        SolidExtractionPlan plan,
        SpillStore ownedStore)
    {
        Id = id;
        _format = format;
        _path = path;
        _options = options;
        Pages = pageList.Pages;
        _plan = plan;
        _store = ownedStore;

        // Only side files that the extraction plan gives a slot are mapped. Other side files are
        // reported as NotFound when read.
        _sideFileSlots = BuildSideFileSlots(pageList, plan);
        // Pages cannot be read at random and have no known sizes. The uncompressed total of the
        // page list serves as the estimate for preparation.
        Capabilities = new SourceCapabilities(
            SupportsRandomAccess: false,
            HasKnownSizes: false,
            EstimatedPrepareBytes: pageList.TotalUncompressedBytes,
            ReadIsCpuBound: false);
    }

    public BookId Id { get; }
    public IReadOnlyList<PageEntry> Pages { get; }
    public SourceCapabilities Capabilities { get; }
    public FilenameEncodingInfo FilenameEncoding => UnicodeFromArchive;

    public ValueTask<PrepareResult> PrepareAsync(IProgress<PrepareProgress>? progress, CancellationToken ct)
    {
        // An already-cancelled token returns a cancelled result without starting or touching
        // _prepare.
        if (ct.IsCancellationRequested) return ValueTask.FromCanceled<PrepareResult>(ct);

        Task<PrepareResult> prepare;
        lock (_prepareGate)
        {
            // A running or successfully finished task is reused, while a cancelled or faulted one
            // is replaced by a new run. The reused task keeps the progress and token of the call
            // that started it.
            _prepare = _prepare is null || _prepare.IsCanceled || _prepare.IsFaulted
                ? Task.Run(() => SolidArchiveExtractor.ExtractAsync(
                    _format, _path, _options, _plan, _store, progress, ct).AsTask(), ct)
                : _prepare;
            prepare = _prepare;
        }

        return new ValueTask<PrepareResult>(prepare);
    }

    public ValueTask<PageBytes> ReadAsync(int index, CancellationToken ct)
    {
        // The uint cast also sends negative indices to NotFound.
        if ((uint)index >= (uint)Pages.Count)
            return new ValueTask<PageBytes>(PageBytes.Fail(index, SourceError.NotFound, "페이지 번호가 범위를 벗어난다"));

        // A page's slot is its index. Whole-page reads pass maxBytes 0.
        return ReadSlotAsync(index, index, maxBytes: 0, ct);
    }

    public ValueTask<PageBytes> ReadHeaderAsync(int index, int maxBytes, CancellationToken ct)
    {
        if ((uint)index >= (uint)Pages.Count)
            return new ValueTask<PageBytes>(PageBytes.Fail(index, SourceError.NotFound, "페이지 번호가 범위를 벗어난다"));
        // Zero or negative lengths fail before any store access, so only positive limits reach the
        // store from here.
        if (maxBytes <= 0)
            return new ValueTask<PageBytes>(PageBytes.Fail(index, SourceError.NotFound, "요청 길이가 0 이하다"));

        return ReadSlotAsync(index, index, maxBytes, ct);
    }

    public ValueTask<PageBytes> ReadSideFileAsync(string entryName, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entryName);

        // The lookup uses the same normalisation as BuildSideFileSlots and ignores case. A miss
        // reports page index -1, with the requested name as detail.
        return !_sideFileSlots!.TryGetValue(EntryPathNormalizer.Normalize(entryName), out var slot)
            ? new ValueTask<PageBytes>(PageBytes.Fail(-1, SourceError.NotFound, entryName))
            : ReadSlotAsync(slot, pageIndex: -1, maxBytes: 0, ct);
    }

    public void Release(PageBytes bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // This only returns one lifetime count; the bytes are checked for null and nothing more.
        _lifetime.Release();
    }

    public async ValueTask DisposeAsync()
    {
        // The store is not disposed while any handed-out PageBytes is still unreleased.
        await _lifetime.WaitForDrainAsync().ConfigureAwait(false);
        _store.Dispose();
    }

    private static Dictionary<string, int> BuildSideFileSlots(ArchivePageList pageList, SolidExtractionPlan plan)
    {
        // TryAdd keeps the first slot when two keys normalise to the same name or differ only in
        // case. Keys with no slot in the plan are left out.
        var map = new Dictionary<string, int>(pageList.SideFileKeys.Length, StringComparer.OrdinalIgnoreCase);
        foreach (var key in pageList.SideFileKeys)
            if (plan.SlotByKey.TryGetValue(key, out var slot))
                map.TryAdd(EntryPathNormalizer.Normalize(key), slot);

        return map;
    }

    private async ValueTask<PageBytes> ReadSlotAsync(int slot, int pageIndex, int maxBytes, CancellationToken ct)
    {
        // Cancellation throws here instead of returning a failed PageBytes.
        ct.ThrowIfCancellationRequested();
        // Once the source is closed, reads return IoFailure instead of touching the disposed store.
        if (!_lifetime.TryAcquire())
            return PageBytes.Fail(pageIndex, SourceError.IoFailure, "소스가 이미 닫혔다");

        // The acquired count is returned in finally on every path except a successful hand-over,
        // where the caller's Release returns it.
        var handedOver = false;
        try
        {
            var outcome = await _store.ReadAsync(slot, maxBytes, ct).ConfigureAwait(false);
            if (!outcome.IsSuccess)
                return PageBytes.Fail(pageIndex, outcome.Error, "준비가 끝나지 않았거나 추출에 실패한 페이지다");

            handedOver = true;
            // Only the first outcome.Length bytes of the store buffer are exposed.
            return new PageBytes(this, pageIndex, outcome.Buffer.AsMemory(0, outcome.Length), isZeroCopy: false);
        }
        catch (System.IO.IOException exception)
        {
            // Only IOException becomes IoFailure. Other exceptions propagate, and finally still
            // releases the count.
            return PageBytes.Fail(pageIndex, SourceError.IoFailure, exception.Message);
        }
        finally
        {
            if (!handedOver) _lifetime.Release();
        }
    }
}
