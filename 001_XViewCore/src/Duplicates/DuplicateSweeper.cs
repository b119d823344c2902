using XView.Core.Filing;
using XView.Native;

namespace XView.Core.Duplicates;

/// <summary>Why one removal was refused, or what the operating system reported when erasing one was accepted.</summary>
public enum DuplicateSweepError
{
    /// <summary>Removed, or recycled.</summary>
    None,

    /// <summary>The file was gone before it could be removed.</summary>
    NotFound,

    /// <summary>Another process held it.</summary>
    Locked,

    /// <summary>The operating system refused.</summary>
    AccessDenied,

    /// <summary>It recycles by default and this drive has no bin.</summary>
    WouldBePermanent,

    /// <summary>Something beyond those, reported by message.</summary>
    ShellFailed,

    /// <summary>
    /// The two archives are not the same content, as re-checked with <see cref="FileContentComparer"/>
    /// immediately before the removal.
    /// </summary>
    ContentDiffers,
}

/// <summary>One file to remove, with the copy of it that stays, both as names in the scanned folder.</summary>
/// <param name="KeepName">The kept file's name.</param>
/// <param name="RemoveName">The removed file's name.</param>
public sealed record DuplicateRemoval(string KeepName, string RemoveName);

/// <summary>One refusal, by the name that was asked for rather than by position in the list.</summary>
/// <param name="RemoveName">The file the caller named.</param>
/// <param name="Error">Why it was refused.</param>
/// <param name="Detail">What the operating system reported, when <paramref name="Error"/> came from one.</param>
public sealed record DuplicateSweepFailure(string RemoveName, DuplicateSweepError Error, string? Detail);

/// <summary>The answer to one sweep.</summary>
/// <param name="Removed">Names actually deleted or recycled, in the order asked.</param>
/// <param name="ToTrash">Whether they went to the Recycle Bin or were erased outright.</param>
/// <param name="BytesFreed">What came off the volume.</param>
/// <param name="Failures">Every refusal, so a half-finished sweep can say what is left behind.</param>
/// <param name="EvictedOlderItems">
/// Whether recycling a file could force the Recycle Bin to discard an older item on its own volume to
/// make room. Always <see langword="false"/> for a permanent sweep, which uses no bin.
/// </param>
public sealed record DuplicateSweepResult(
    IReadOnlyList<string> Removed,
    bool ToTrash,
    long BytesFreed,
    IReadOnlyList<DuplicateSweepFailure> Failures,
    bool EvictedOlderItems);

/// <summary>Erases what a duplicate scan found, one named file at a time.</summary>
public sealed class DuplicateSweeper
{
    // The eraser and the volume query are seams so tests need not rely on the real shell or bin.
    // The defaults are the real ones.
    private readonly IBookFileEraser _eraser;
    private readonly Func<string, RecycleBinVolume> _volume;

    /// <summary>A sweeper over the real shell and the real bin query.</summary>
    public DuplicateSweeper() : this(ShellFileEraser.Instance)
    {
    }

    /// <summary>A sweeper over a caller-owned eraser and the real bin query.</summary>
    public DuplicateSweeper(IBookFileEraser eraser) : this(eraser, RecycleBinProbe.Probe)
    {
    }

    /// <summary>A sweeper over a caller-owned eraser and bin query; for tests.</summary>
    public DuplicateSweeper(IBookFileEraser eraser, Func<string, RecycleBinVolume> volume)
    {
        ArgumentNullException.ThrowIfNull(eraser);
        ArgumentNullException.ThrowIfNull(volume);

        // Both seams are checked above, so Sweep can call them without testing for null.
        _volume = volume;
        _eraser = eraser;
    }

    /// <summary>
    /// Removes the named files in <paramref name="directoryPath"/> after re-proving that each holds the
    /// same content as the name paired with it.
    /// </summary>
    /// <param name="directoryPath">The scanned folder; both names of every pair are resolved against it.</param>
    /// <param name="removals">What to remove, one pair per file.</param>
    /// <param name="sendToRecycleBin">Whether the files go to the Recycle Bin or are erased outright.</param>
    /// <param name="progress">Optional reporting, offered between pairs.</param>
    /// <param name="ct">Observed between pairs. Whatever completed stays done.</param>
    /// <remarks>
    /// A scan is older than the delete button, and another process can change a file in between. So
    /// every pair is compared from the start of both files immediately before its own erase
    /// (<see cref="FileContentComparer"/>), and a pair that no longer matches is refused and left on disk.
    /// </remarks>
    public ValueTask<DuplicateSweepResult> SweepAsync(string directoryPath, IReadOnlyList<DuplicateRemoval> removals, bool sendToRecycleBin, IProgress<DuplicateScanProgress>? progress, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(directoryPath);
        ArgumentNullException.ThrowIfNull(removals);
        return new ValueTask<DuplicateSweepResult>(Task.Run(() => Sweep(directoryPath, removals, sendToRecycleBin, progress, ct), ct));
    }

    private DuplicateSweepResult Sweep(string directoryPath, IReadOnlyList<DuplicateRemoval> removals, bool sendToRecycleBin, IProgress<DuplicateScanProgress>? progress, CancellationToken ct)
    {
        var failures = new List<DuplicateSweepFailure>();
        var removed = new List<string>();
        long freed = 0;

        // Only a sweep that recycles uses the bin; a permanent sweep evicts nothing.
        RecycleBinBudget? budget = sendToRecycleBin ? new RecycleBinBudget(_volume) : null;
        bool evicted = false;

        for (int i = 0; i < removals.Count; i++)
        {
            // Between pairs rather than inside one: an erase is not cancellable mid-call.
            ct.ThrowIfCancellationRequested();

            DuplicateRemoval removal = removals[i];

            if (progress != null)
            {
                // Verifying reports i pairs done, before this pair. Deleting then reports i + 1,
                // so for 5 pairs the last reports are Verifying 4 of 5 and then Deleting 5 of 5.
                progress.Report(new DuplicateScanProgress(DuplicateScanPhase.Verifying, i, removals.Count));
            }

            string keepPath = Path.Combine(directoryPath, removal.KeepName);
            string removePath = Path.Combine(directoryPath, removal.RemoveName);

            // The size is read before the erase, because the file is gone afterwards. A missing or
            // unreadable file counts as 0, so it frees 0 bytes if it was removed anyway.
            long removeSize = SizeOf(removePath);
            // Once set, the eviction flag stays true for the whole sweep. It is only evaluated
            // when a budget exists, which means a recycling sweep.
            evicted = evicted || budget?.Check(removePath, removeSize).EvictsOlderItems == true;

            DuplicateSweepFailure? failure = Erase(keepPath, removePath, removal, sendToRecycleBin, budget, removeSize, ct);
            if (failure == null)
            {
                removed.Add(removal.RemoveName);
                freed += removeSize;
                // Committed only after a successful erase, so refused pairs do not use up the
                // bin's tracked space.
                budget?.Commit(removePath, removeSize);
            }
            else
            {
                failures.Add(failure);
            }

            if (progress != null)
            {
                progress.Report(new DuplicateScanProgress(DuplicateScanPhase.Deleting, i + 1, removals.Count));
            }
        }

        return new DuplicateSweepResult(removed, sendToRecycleBin, freed, failures, evicted);
    }

    // One pair: prove the two files hold the same bytes, then erase the one that goes.
    private DuplicateSweepFailure? Erase(string keepPath, string removePath, DuplicateRemoval removal, bool sendToRecycleBin, RecycleBinBudget? budget, long sizeBytes, CancellationToken ct)
    {
        // The comparison is done again at erase time, not trusted from the scan. Any outcome other
        // than Identical refuses the pair, and the name of the outcome becomes the detail.
        ContentMatch match = FileContentComparer.Compare(keepPath, removePath, null, ct);
        if (match != ContentMatch.Identical)
        {
            return new DuplicateSweepFailure(removal.RemoveName, MapMatch(match), match.ToString());
        }

        BookDeleteResult deleted;
        if (budget != null)
        {
            // A recycling sweep refuses a file the bin cannot take rather than let the erase
            // remove it permanently.
            RecycleCheck check = budget.Check(removePath, sizeBytes);
            if (!check.CanRecycle)
            {
                return new DuplicateSweepFailure(removal.RemoveName, DuplicateSweepError.WouldBePermanent, check.Eligibility.ToString());
            }
        }

        // Only reached after the content matched and, when recycling, after the bin accepted the
        // file.
        deleted = _eraser.DeleteFile(removePath, sendToRecycleBin);

        if (!deleted.IsDeleted)
        {
            return new DuplicateSweepFailure(removal.RemoveName, MapDelete(deleted.Error), deleted.Detail);
        }

        return null;
    }

    // Length only, and tolerant of a file that does not exist.
    private static long SizeOf(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0;
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Anything not recognised as missing, locked or denied counts as differing content, so the
    /// pair is left on disk.
    /// </summary>
    private static DuplicateSweepError MapMatch(ContentMatch match) => match switch
    {
        ContentMatch.Missing => DuplicateSweepError.NotFound,
        ContentMatch.Locked => DuplicateSweepError.Locked,
        ContentMatch.AccessDenied => DuplicateSweepError.AccessDenied,
        _ => DuplicateSweepError.ContentDiffers,
    };

    /// <summary>
    /// Outcomes not listed here are reported as ShellFailed, and the eraser's detail is passed
    /// along.
    /// </summary>
    private static DuplicateSweepError MapDelete(BookDeleteError error) => error switch
    {
        BookDeleteError.NotFound => DuplicateSweepError.NotFound,
        BookDeleteError.Locked => DuplicateSweepError.Locked,
        BookDeleteError.AccessDenied => DuplicateSweepError.AccessDenied,
        BookDeleteError.WouldBePermanent => DuplicateSweepError.WouldBePermanent,
        _ => DuplicateSweepError.ShellFailed,
    };
}
