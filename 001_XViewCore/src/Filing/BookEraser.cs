using XView.Native;

namespace XView.Core.Filing;

/// <summary>
/// 파일을 지운다. OS 가 닿는 일은 <see cref="IBookFileEraser"/> 와 휴지통 볼륨 조회로 갈라
/// 두었으므로 둘 다 바꿔 끼울 수 있다. 지우기 전에 넘겨받은 열린 책을 닫고, 공유 없이 열어 보아
/// 다른 손이 파일을 쥐고 있으면 지우지 않는다.
/// </summary>
public sealed class BookEraser
{
    readonly IBookFileEraser _eraser;
    readonly Func<string, RecycleBinVolume> _volume;

    public BookEraser()
        : this(ShellFileEraser.Instance, RecycleBinProbe.Probe) { }

    public BookEraser(IBookFileEraser eraser)
        : this(eraser, RecycleBinProbe.Probe) { }

    public BookEraser(IBookFileEraser eraser, Func<string, RecycleBinVolume> volume)
    {
        ArgumentNullException.ThrowIfNull(eraser);
        ArgumentNullException.ThrowIfNull(volume);
        _eraser = eraser;
        _volume = volume;
    }

    /// <summary>휴지통으로 보낼 수 있는지. 지우기 전에 불러 한계를 넘기면 진행을 막는다.</summary>
    public RecycleCheck CheckRecycle(string path)
    {
        long byteLength;
        try
        {
            // Length is needed to compare against the recycle bin's remaining capacity.
            byteLength = new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 파일을 읽지 못한다면 그 자체가 실패이지, 휴지통 한계의 문제가 아니다.
            // 막아서 사람을 돌려보내지 않고, 실제 지우기가 진짜 까닭을 돌려주게 한다.
            return new RecycleCheck(RecycleEligibility.Eligible, RequiredBytes: 0, 0, 0);
        }

        // The volume is queried only after the length succeeds, so an unreadable file never
        // reaches the probe.
        RecycleBinVolume volume = _volume(path);

        return RecycleBinCapacity.Evaluate(
            byteLength,
            volume.MaxCapacityBytes,
            volume.UsedBytes,
            volume.RecyclingDisabled,
            volume.VolumeRecycles);
    }

    /// <summary>
    /// 공유 없이 열어 보고 곧바로 닫는다. 다른 손이 파일을 쥐고 있으면 <b>Locked</b> 다.
    /// </summary>
    static BookDeleteError ProbeExclusive(string path, out string? detail)
    {
        detail = null;

        try
        {
            using FileStream _ = new(path,
                new FileStreamOptions
                {
                    Mode = FileMode.Open,
                    Access = FileAccess.Read,
                    Share = FileShare.None,
                    BufferSize = 0,
                });

            // The stream closes at once on leaving the block, so the probe holds no lock when the
            // real delete runs.
            return BookDeleteError.None;
        }
        catch (FileNotFoundException ex) { detail = ex.Message; return BookDeleteError.NotFound; }
        catch (DirectoryNotFoundException ex) { detail = ex.Message; return BookDeleteError.NotFound; }
        catch (UnauthorizedAccessException ex) { detail = ex.Message; return BookDeleteError.AccessDenied; }
        catch (IOException ex) { detail = ex.Message; return BookDeleteError.Locked; }
    }

    /// <summary>
    /// 파일 하나를 지운다. 실패를 예외로 던지지 않고 값으로 내린다.
    ///
    /// <paramref name="ownedOpenBook"/> 이 있으면 먼저 닫은 뒤 파일을 잠가 본다. 휴지통으로 보낼
    /// 때는 한계를 넘는지 먼저 재어, 넘으면 지우지 않고 거절을 돌려준다.
    /// </summary>
    public async ValueTask<BookDeleteResult> EraseAsync(
        string path, BookDeleteAction action,
        IAsyncDisposable? ownedOpenBook, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(path))
            return BookDeleteResult.Fail(BookDeleteError.NoBook, path);

        // A None action means confirmation was not given; it is reported as Canceled and the open
        // book is left open.
        if (action == BookDeleteAction.None || ct.IsCancellationRequested)
            return BookDeleteResult.Fail(BookDeleteError.Canceled, path);

        // The owned book is closed before the exclusive probe, otherwise this viewer's own handle
        // would make the file look Locked.
        if (ownedOpenBook is not null)
            await ownedOpenBook.DisposeAsync().ConfigureAwait(false);

        BookDeleteError probed = ProbeExclusive(path, out string? probeDetail);
        if (probed != BookDeleteError.None)
            return BookDeleteResult.Fail(probed, path, probeDetail, bookWasClosed: true);

        if (action == BookDeleteAction.Recycle)
        {
            RecycleCheck check = CheckRecycle(path);

            if (!check.CanRecycle)
                return BookDeleteResult.Refused(check, path);

            BookDeleteResult recycled = _eraser.DeleteFile(path, sendToRecycleBin: true);
            // The capacity check is attached only on success; a failed recycle returns the
            // eraser's result as it is.
            return recycled.IsDeleted ? recycled with { Recycle = check } : recycled;
        }

        // Permanent deletion skips the capacity check, since the recycle bin is not involved.
        return _eraser.DeleteFile(path, sendToRecycleBin: false);
    }
}
