using Microsoft.Win32.SafeHandles;
using XView.Abstractions;

namespace XView.Core.Sources;

/// <summary>
/// 폴더 / 다중 파일 기동의 페이지 바이트 공급자.
/// </summary>
public sealed class FolderPageSource : IPageSource, IAsyncDisposable, IPageBytesOwner
{
    /// <summary>폴더·로컬 파일은 로컬 볼륨이라 OS가 유니코드로 판독한다. 코드페이지를 추정할 근거가 없다.</summary>
    private static readonly FilenameEncodingInfo UnicodeFromOs = new(Zip.FilenameEncodingDetector.Utf8CodePage, 1.0, IsExplicitOverride: false);

    private readonly string _root;
    private readonly PageEntry[] _pages;
    private readonly string[] _fullPaths;
    private readonly Dictionary<string, string> _files;
    private readonly long _maxEntryBytes;
    /// <summary>
    /// Counts reads that are in progress and buffers handed out, so that disposing can wait for
    /// them all.
    /// </summary>
    private readonly PageBytesLifetime _lifetime = new();

    // MapWholeFile이 돌려준 PageBytes와 매핑의 대응. Release에서 정확히 한 번 빼고 해제한다.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<PageBytes, MappedFileRegion> _mapped = new();

    /// <summary>폴더와 파일은 로컬 볼륨 기준이다.</summary>
    public SourceCapabilities Capabilities { get; } = new(
        SupportsRandomAccess: true,
        HasKnownSizes: false,
        EstimatedPrepareBytes: 0,
        ReadIsCpuBound: false);

    internal FolderPageSource(BookId id, string root, FolderScan scan, long maxEntryBytes)
    {
        Id = id;
        _root = root;
        _pages = scan.Pages;
        _fullPaths = scan.FullPaths;
        _files = scan.Files;
        _maxEntryBytes = maxEntryBytes;
        InitialPageIndex = scan.InitialPageIndex;
        PagePaths = new FolderPagePaths(_fullPaths);
    }

    public BookId Id { get; }

    public IReadOnlyList<PageEntry> Pages => _pages;

    /// <summary>로그 전용. UI는 이 값으로 제목·경로를 만들지 않는다.</summary>
    public string RootPath => _root;

    /// <summary>파일 기동에서 누른 이미지의 페이지 번호. 폴더 기동이면 항상 0이다.</summary>
    public int InitialPageIndex { get; }

    /// <summary>이미지 원본 창 전용 경로 해석기. 페이지와 같은 OS 파일 이름이다.</summary>
    public FolderPagePaths PagePaths { get; }

    public FilenameEncodingInfo FilenameEncoding => UnicodeFromOs;

    /// <summary>열림 상태 라벨에 한 번만 전달한다. 조각 진행률 개념이 없어 즉시 완료한다.</summary>
    public ValueTask<PrepareResult> PrepareAsync(IProgress<PrepareProgress>? progress, CancellationToken ct)
    {
        // The cancellation check is the only way this method can fail.
        if (ct.IsCancellationRequested)
        {
            return ValueTask.FromCanceled<PrepareResult>(ct);
        }

        progress?.Report(new PrepareProgress(_pages.Length, _pages.Length, 0, 0));

        return new ValueTask<PrepareResult>(PrepareResult.Ok);
    }

    /// <summary>FileOptions.SequentialScan 읽기. gate 바깥에서 실행되어 I/O가 겹치고 취소가 전파된다.</summary>
    public ValueTask<PageBytes> ReadAsync(int index, CancellationToken ct)
    {
        if (index < 0 || index >= _pages.Length)
        {
            return new ValueTask<PageBytes>(
                PageBytes.Fail(index, SourceError.NotFound, "페이지 번호가 범위를 벗어난다"));
        }

        // maxBytes 0 means a full read, which requires the whole file and may map it.
        return ReadFileAsync(_fullPaths[index], index, maxBytes: 0, ct);
    }

    public ValueTask<PageBytes> ReadHeaderAsync(int index, int maxBytes, CancellationToken ct)
    {
        if (index < 0 || index >= _pages.Length)
        {
            return new ValueTask<PageBytes>(
                PageBytes.Fail(index, SourceError.NotFound, "페이지 번호가 범위를 벗어난다"));
        }

        // A non-positive length is rejected here because 0 means "whole file" further down.
        if (maxBytes <= 0)
        {
            return new ValueTask<PageBytes>(
                PageBytes.Fail(index, SourceError.NotFound, "요청 길이가 0 이하다"));
        }

        return ReadFileAsync(_fullPaths[index], index, maxBytes, ct);
    }

    public ValueTask<PageBytes> ReadSideFileAsync(string entryName, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entryName);

        if (!_files.TryGetValue(EntryPathNormalizer.Normalize(entryName), out var fullPath))
        {
            return new ValueTask<PageBytes>(
                PageBytes.Fail(-1, SourceError.NotFound, entryName));
        }

        return ReadFileAsync(fullPath, pageIndex: -1, maxBytes: 0, ct);
    }

    public void Release(PageBytes bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        // Mapped buffers are unmapped here; copied buffers only give back their lifetime slot.
        if (_mapped.TryRemove(bytes, out var region))
        {
            ((IDisposable)region).Dispose();
        }

        _lifetime.Release();
    }

    public async ValueTask DisposeAsync()
    {
        // Waits until every outstanding buffer has been released, so mappings are never torn down
        // while still in use.
        await _lifetime.WaitForDrainAsync().ConfigureAwait(false);
    }

    /// <summary>전체 읽기의 임대를 결과에 넘긴다. 복사본을 만들지 않고 그 자리에 매핑한다.</summary>
    private PageBytes MapWholeFile(string fullPath, int pageIndex, long length, ref bool handedOver)
    {
        if (!MappedFileRegion.TryOpen(fullPath, length, out var region, out var error) || region is null)
        {
            return PageBytes.Fail(pageIndex, error, fullPath);
        }

        // isZeroCopy: true ties this buffer to Release, which is what returns its lifetime slot.
        var bytes = new PageBytes(this, pageIndex, region.Memory, isZeroCopy: true);

        if (!_mapped.TryAdd(bytes, region))
        {
            ((IDisposable)region).Dispose();

            return PageBytes.Fail(pageIndex, SourceError.IoFailure, fullPath);
        }

        // From here on the lifetime slot belongs to the returned bytes and is given back by
        // Release, not by ReadFileAsync.
        handedOver = true;

        return bytes;
    }

    private async ValueTask<PageBytes> CopyIntoNewBufferAsync(
        SafeFileHandle handle, string fullPath, int pageIndex, int maxBytes, int length, CancellationToken ct)
    {
        // A header read takes the smaller of the request and the file; for example, maxBytes 4096
        // on a 1000-byte file reads 1000.
        var want = maxBytes > 0 ? Math.Min(maxBytes, length) : length;

        if (want == 0)
        {
            // An empty file gives an empty success with isZeroCopy: false; like any success it
            // keeps the slot until the bytes are disposed.
            return new PageBytes(this, pageIndex, ReadOnlyMemory<byte>.Empty, isZeroCopy: false);
        }

        // 제로 채움 없이 할당해 요청한 바이트만 채운다.
        var buffer = GC.AllocateUninitializedArray<byte>(want);
        var got = await Zip.OffsetBlockReader.FillAsync(handle, buffer, 0, ct).ConfigureAwait(false);

        // 전체 읽기에서 덜 읽히면 손상으로 본다. 헤더 읽기는 읽힌 만큼 돌려준다.
        if (got <= 0 || (got < want && maxBytes <= 0))
        {
            return PageBytes.Fail(pageIndex, SourceError.Corrupt, fullPath);
        }

        // Copied buffers are not tracked for unmapping; disposing them gives back the slot through
        // Release.
        return new PageBytes(this, pageIndex, new ReadOnlyMemory<byte>(buffer, 0, got), isZeroCopy: false);
    }

    private async ValueTask<PageBytes> ReadFileAsync(string fullPath, int pageIndex, int maxBytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Once disposal has begun, no new read can start.
        if (!_lifetime.TryAcquire())
        {
            return PageBytes.Fail(pageIndex, SourceError.IoFailure, "소스가 이미 닫혔다");
        }

        // 예외와 Task 취소 경로에서도 이 슬롯을 정확히 한 번 되돌린다.
        var handedOver = false;
        SafeFileHandle? handle = null;

        try
        {
            // Write and Delete sharing let other programs keep changing the folder while a page is
            // open.
            handle = File.OpenHandle(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            var length = RandomAccess.GetLength(handle);

            // 목록에 올라온 뒤 교체될 수 있으므로 핸들 열기 시점에 길이를 다시 건다.
            // 전체 읽기가 한도를 넘으면 복사 대신 매핑한다.
            if (maxBytes <= 0 && length > _maxEntryBytes)
            {
                return MapWholeFile(fullPath, pageIndex, length, ref handedOver);
            }

            // Checked only after the mapping branch; a header read of a huge file still ends here,
            // because length is cast to int below.
            if (length > int.MaxValue)
            {
                return PageBytes.Fail(pageIndex, SourceError.TooLarge, fullPath);
            }

            var bytes = await CopyIntoNewBufferAsync(handle, fullPath, pageIndex, maxBytes, (int)length, ct).ConfigureAwait(false);
            // Only a successful copy keeps the slot; on failure the finally block returns it.
            handedOver = bytes.IsSuccess;

            return bytes;
        }
        catch (FileNotFoundException ex)
        {
            return PageBytes.Fail(pageIndex, SourceError.NotFound, ex.Message);
        }
        catch (DirectoryNotFoundException ex)
        {
            return PageBytes.Fail(pageIndex, SourceError.NotFound, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return PageBytes.Fail(pageIndex, SourceError.IoFailure, ex.Message);
        }
        catch (IOException ex)
        {
            // 공유 위반·장치 중단처럼 파일을 읽을 수 없으면서 "없는 파일"도 아닌 경우.
            return PageBytes.Fail(pageIndex, SourceError.IoFailure, ex.Message);
        }
        finally
        {
            // The handle can be closed even when mapped, because the mapping opens the path
            // separately.
            handle?.Dispose();

            if (!handedOver)
            {
                _lifetime.Release();
            }
        }
    }
}
