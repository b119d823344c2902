using System.Buffers;
using System.IO;
using System.IO.MemoryMappedFiles;
using XView.Abstractions;

namespace XView.Core.Sources;

/// <summary>
/// 읽기 전용 파일 매핑 뷰 하나를 소유하는 <see cref="MemoryManager{T}"/>.
/// 포인터와 뷰 핸들은 <see cref="Dispose(bool)"/> 이 정확히 한 번 푼다.
/// </summary>
internal sealed class MappedFileRegion : MemoryManager<byte>
{
    private readonly int _length;

    private MemoryMappedFile? _file;
    private MemoryMappedViewAccessor? _view;

    private unsafe byte* _pointer;

    private unsafe MappedFileRegion(MemoryMappedFile file, MemoryMappedViewAccessor view, byte* pointer, int length)
    {
        _file = file;
        _view = view;
        _pointer = pointer;
        _length = length;
    }

    /// <summary>
    /// 경로를 읽기 전용으로 열어 매핑을 만든다. 매핑이 스트림을 닫도록 leaveOpen 을 끈다.
    /// 성공하면 반환된 <paramref name="region"/> 이 핸들을 소유한다.
    /// </summary>
    internal static unsafe bool TryOpen(string path, long length, out MappedFileRegion? region, out SourceError error)
    {
        region = null;
        // A span can address at most int.MaxValue bytes, and an empty file cannot be mapped; both
        // are reported as TooLarge.
        if (length <= 0 || length > int.MaxValue)
        {
            error = SourceError.TooLarge;
            return false;
        }

        FileStream? stream = null;
        MemoryMappedFile? file = null;
        MemoryMappedViewAccessor? view = null;
        try
        {
            // FileShare.Delete lets other processes delete or rename the file while it stays
            // mapped.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            file = MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.Read,
                HandleInheritability.None, leaveOpen: false);
            // The mapping now owns the stream, so nulling it keeps the cleanup below from
            // disposing it twice.
            stream = null;
            view = file.CreateViewAccessor(0, length, MemoryMappedFileAccess.Read);

            byte* pointer = null;
            // AcquirePointer adds a ref on the view handle; Dispose must call ReleasePointer once
            // before disposing the view.
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            if (pointer is null)
            {
                error = SourceError.IoFailure;
                view.Dispose();
                file.Dispose();
                return false;
            }

            // length was checked against int.MaxValue above, so the cast cannot overflow.
            region = new MappedFileRegion(file, view, pointer, (int)length);
            error = SourceError.None;
            return true;
        }
        catch (FileNotFoundException) { error = SourceError.NotFound; }
        catch (DirectoryNotFoundException) { error = SourceError.NotFound; }
        catch (UnauthorizedAccessException) { error = SourceError.IoFailure; }
        catch (IOException) { error = SourceError.IoFailure; }

        view?.Dispose();
        file?.Dispose();
        stream?.Dispose();
        return false;
    }

    public override unsafe Span<byte> GetSpan() => new(_pointer, _length);

    public override unsafe MemoryHandle Pin(int elementIndex = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(elementIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(elementIndex, _length);
        return new MemoryHandle(_pointer + elementIndex);
    }

    /// <summary>
    /// The mapping stays at a fixed address for the life of the view, so pinning needs no release.
    /// </summary>
    public override void Unpin()
    {
    }

    protected override unsafe void Dispose(bool disposing)
    {
        // 두 번 불려도 뷰와 매핑은 한 번만 푼다.
        var view = Interlocked.Exchange(ref _view, null);
        if (view is null)
        {
            return;
        }

        if (_pointer is not null)
        {
            view.SafeMemoryMappedViewHandle.ReleasePointer();
            _pointer = null;
        }

        view.Dispose();
        Interlocked.Exchange(ref _file, null)?.Dispose();
    }
}
