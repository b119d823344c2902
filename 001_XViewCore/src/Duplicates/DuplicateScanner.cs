using XView.Core.Library;

namespace XView.Core.Duplicates;

/// <summary>Why a <see cref="DuplicateScanner.ScanAsync"/> call could return nothing to show.</summary>
public enum DuplicateScanError
{
    /// <summary>Listed fine; <see cref="DuplicateScanResult.Groups"/> may still be empty, which is the answer rather than a failure.</summary>
    None,

    /// <summary>The folder is gone or is not a folder.</summary>
    DirectoryNotFound,

    /// <summary>The folder exists but listing it was refused.</summary>
    AccessDenied,

    /// <summary>The listing itself failed mid-way (the drive went away, a network share dropped).</summary>
    IoFailure,

    /// <summary>The path was rejected outright (something that is not a usable directory).</summary>
    InvalidPath,
}

/// <summary>
/// Where a scan or a sweep currently is, with how much there is to do. Each phase's
/// <see cref="DuplicateScanProgress.Done"/> counts toward its own <see cref="DuplicateScanProgress.Total"/>.
/// </summary>
public enum DuplicateScanPhase
{
    /// <summary>Reading directory entries; done and total are candidate counts.</summary>
    Listing,

    /// <summary>Reading the first 64 KB of each candidate; done and total are file counts.</summary>
    Screening,

    /// <summary>Hashing whole files; bytes read of the total.</summary>
    Hashing,

    /// <summary>Comparing a pair before its removal; done and total are pair counts.</summary>
    Verifying,

    /// <summary>Removing files; done and total are pair counts.</summary>
    Deleting,
}

/// <summary>One step of a scan, reported between steps rather than while a file is being read.</summary>
/// <param name="Phase">The phase this step belongs to.</param>
/// <param name="Done">Work completed so far, in the phase's own unit.</param>
/// <param name="Total">The same unit's whole.</param>
public readonly record struct DuplicateScanProgress(DuplicateScanPhase Phase, long Done, long Total);

/// <summary>
/// The outcome of one scan. A directory that holds no duplicates and a directory that could not be
/// listed at all are both <c>Groups</c>-empty, so <see cref="Error"/> is authoritative rather than
/// inferred from emptiness.
/// </summary>
/// <param name="Error">Why there is nothing to show, or <see cref="DuplicateScanError.None"/>.</param>
/// <param name="Detail">The operating system's own reason when <paramref name="Error"/> came from one; otherwise <see langword="null"/>.</param>
/// <param name="DirectoryPath">The scanned folder, echoed so a caller can bind the result to the request that produced it.</param>
/// <param name="Groups">Duplicate groups, largest reclaim first.</param>
/// <param name="FilesExamined">How many archives were listed.</param>
/// <param name="BytesHashed">How much reading the two verification passes actually did, so a caller can tell a fast scan from one that worked.</param>
/// <param name="FilesUnreadable">Archives that could not be read; they were left out of every group rather than matched on partial content.</param>
public sealed record DuplicateScanResult(
    DuplicateScanError Error,
    string? Detail,
    string DirectoryPath,
    IReadOnlyList<DuplicateGroup> Groups,
    int FilesExamined,
    long BytesHashed,
    int FilesUnreadable)
{
    /// <summary><see langword="true"/> when <see cref="Error"/> is <see cref="DuplicateScanError.None"/>.</summary>
    public bool IsSuccess => Error == DuplicateScanError.None;

    /// <summary>How many files a sweep would remove, for a summary that does not need the groups enumerated.</summary>
    public int RemovableCount
    {
        get
        {
            int n = 0;
            for (int i = 0; i < Groups.Count; i++)
            {
                n += Groups[i].RemoveCount;
            }
            return n;
        }
    }

    /// <summary>The disk a sweep would hand back, as the sum of <see cref="DuplicateGroup.ReclaimableBytes"/>.</summary>
    public long ReclaimableBytes
    {
        get
        {
            long n = 0;
            for (int i = 0; i < Groups.Count; i++)
            {
                n += Groups[i].ReclaimableBytes;
            }
            return n;
        }
    }

    /// <summary>A successful result.</summary>
    public static DuplicateScanResult Ok(string directoryPath, IReadOnlyList<DuplicateGroup> groups, int filesExamined, long bytesHashed, int filesUnreadable)
        => new(DuplicateScanError.None, null, directoryPath, groups, filesExamined, bytesHashed, filesUnreadable);

    /// <summary>A result describing why nothing could be scanned.</summary>
    public static DuplicateScanResult Fail(DuplicateScanError error, string directoryPath, string? detail)
        => new(error, detail, directoryPath, [], 0, 0, 0);
}

/// <summary>
/// Finds archives that hold byte-for-byte the same content, whatever their names are.
///
/// <para>
/// Names cannot be trusted to tell copies apart, so identity is settled on the bytes: files are
/// grouped by size, then a screen reads the first 64 KB of each file that shares its size with
/// another, and only files whose screens agree are hashed whole (<see cref="FileDigest"/>).
/// </para>
/// </summary>
public static class DuplicateScanner
{
    // Reported rather than announced per read, so a folder of small files does not flood the caller.
    private const long ProgressStepBytes = 4L << 20;

    /// <summary>
    /// 64 KB, that is 65,536 bytes. A file no larger than this is read whole by the screen, so Hash
    /// reuses its screen digest as its full digest and never reads it again.
    /// </summary>
    private const long ScreenBytes = 64L << 10;

    /// <summary>
    /// Finds the duplicate groups in <paramref name="directoryPath"/>.
    /// </summary>
    /// <param name="directoryPath">The folder to list. Listing is not recursive.</param>
    /// <param name="keepAlwaysName">A file name a group must never name for removal, or
    /// <see langword="null"/> for none.</param>
    /// <param name="progress">Optional reporting, offered between steps.</param>
    /// <param name="ct">Observed between steps.</param>
    public static ValueTask<DuplicateScanResult> ScanAsync(string directoryPath, string? keepAlwaysName, IProgress<DuplicateScanProgress>? progress, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(directoryPath);
        // The token is passed to Task.Run as well as to Scan, so a cancellation made before the
        // task starts cancels the task without any listing.
        return new ValueTask<DuplicateScanResult>(Task.Run(() => Scan(directoryPath, keepAlwaysName, progress, ct), ct));
    }

    /// <summary>
    /// The three passes run in order: size, then screen, then full digest. Each pass only sees
    /// files that still share a key with at least one other file, so the work shrinks at every
    /// stage. A group always holds two or more names, because SharedKeyGrouper only returns keys
    /// that are shared.
    /// </summary>
    private static DuplicateScanResult Scan(string directoryPath, string? keepAlwaysName, IProgress<DuplicateScanProgress>? progress, CancellationToken ct)
    {
        List<Candidate>? candidates = TryList(directoryPath, ct, out DuplicateScanError error, out string? detail);
        if (candidates == null)
        {
            return DuplicateScanResult.Fail(error, directoryPath, detail);
        }

        // Listing is reported once, complete, after the directory has been read. Done equals
        // Total, for example 37 of 37.
        progress?.Report(new DuplicateScanProgress(DuplicateScanPhase.Listing, candidates.Count, candidates.Count));

        var tally = new Tally();

        // Files of different sizes cannot be duplicates, so a file with a size of its own is never read.
        IReadOnlyList<IReadOnlyList<Candidate>> bySize = SharedKeyGrouper.Group(candidates, static c => c.SizeBytes);

        // Flatten only keeps files that are in some size bucket, so a file with a unique size
        // never reaches Screen.
        List<Candidate> screening = Flatten(bySize);
        // Screen sets Prefix on every candidate it gets, including a null Prefix for one it could
        // not read. The filter just below depends on that.
        Screen(directoryPath, screening, progress, tally, ct);

        // A file whose screen could not be read has nothing to compare and is dropped.
        IReadOnlyList<IReadOnlyList<Candidate>> hashing = SharedKeyGrouper.Group(Where(screening, static c => c.Prefix != null), static c => (c.SizeBytes, c.Prefix!));

        // Regrouping by (SizeBytes, Prefix) can leave behind a file whose partner failed its
        // screen. That file has no one left to match, so it is not hashed.
        List<Candidate> toHash = Flatten(hashing);
        Hash(directoryPath, toHash, progress, tally, ct);

        // Size is kept in the key alongside the digest. Equal digests alone are never taken as
        // proof across files of different lengths.
        IReadOnlyList<IReadOnlyList<Candidate>> proven = SharedKeyGrouper.Group(Where(toHash, static c => c.Digest != null), static c => (c.SizeBytes, c.Digest!));

        // FilesExamined counts every listed archive, not just the ones that were read. A folder of
        // 37 archives with no shared sizes reports 37 examined and 0 bytes hashed.
        return DuplicateScanResult.Ok(directoryPath, Build(proven, keepAlwaysName), candidates.Count, tally.BytesRead, tally.Unreadable);
    }

    /// <summary>
    /// Returns null only when the listing failed, and then error and detail are set. An empty list
    /// is a successful listing of a folder with no archives.
    /// </summary>
    private static List<Candidate>? TryList(string directoryPath, CancellationToken ct, out DuplicateScanError error, out string? detail)
    {
        error = DuplicateScanError.None;
        detail = null;

        // Setting IgnoreInaccessible to false means an unreadable entry throws, and the catches
        // below turn that into an error. Hidden and system files are never candidates.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };

        var result = new List<Candidate>();
        try
        {
            foreach (FileInfo info in new DirectoryInfo(directoryPath).EnumerateFiles("*", options))
            {
                // Cancellation raises OperationCanceledException, which none of the catches below
                // handle, so it ends the scan instead of becoming a DuplicateScanError.
                ct.ThrowIfCancellationRequested();
                if (BookPathClassifier.IsArchiveName(info.Name))
                {
                    // The length is taken at listing time. If a file changes size later, that is
                    // only seen when its bytes are read.
                    result.Add(new Candidate(info.Name, info.Length));
                }
            }
        }
        catch (DirectoryNotFoundException e)
        {
            error = DuplicateScanError.DirectoryNotFound;
            detail = e.Message;
            return null;
        }
        catch (UnauthorizedAccessException e)
        {
            error = DuplicateScanError.AccessDenied;
            detail = e.Message;
            return null;
        }
        catch (IOException e)
        {
            error = DuplicateScanError.IoFailure;
            detail = e.Message;
            return null;
        }
        catch (ArgumentException e)
        {
            // A path that is too long, or not a path at all.
            error = DuplicateScanError.InvalidPath;
            detail = e.Message;
            return null;
        }

        return result;
    }

    private static void Screen(string directoryPath, List<Candidate> targets, IProgress<DuplicateScanProgress>? progress, Tally tally, CancellationToken ct)
    {
        for (int i = 0; i < targets.Count; i++)
        {
            Candidate c = targets[i];
            // The screen reads at most 64 KB. A 10,000-byte file is read in full, while a 5 MB
            // file is read only up to 65,536 bytes.
            long budget = Math.Min(c.SizeBytes, ScreenBytes);
            string path = Path.Combine(directoryPath, c.Name);

            // A screen that cannot be read cannot prove anything, and guessing would merge two
            // different books.
            c.Prefix = FileDigest.TryCompute(path, budget, null, ct);
            if (c.Prefix == null)
            {
                tally.Unreadable++;
            }
            else
            {
                // The screen's bytes are counted here. A file larger than 64 KB is read again from
                // the start when hashed, so its first 64 KB are counted twice in BytesHashed.
                tally.BytesRead += budget;
            }

            if (progress != null)
            {
                progress.Report(new DuplicateScanProgress(DuplicateScanPhase.Screening, i + 1, targets.Count));
            }
        }
    }

    private static void Hash(string directoryPath, List<Candidate> targets, IProgress<DuplicateScanProgress>? progress, Tally tally, CancellationToken ct)
    {
        // Total covers only files larger than 64 KB, because smaller files are not read in this
        // pass. For example, files of 1 MB and 40 KB give a total of 1,048,576.
        long total = 0;
        for (int i = 0; i < targets.Count; i++)
        {
            if (targets[i].SizeBytes > ScreenBytes)
            {
                total += targets[i].SizeBytes;
            }
        }

        var meter = new Meter(progress, DuplicateScanPhase.Hashing, total);
        for (int i = 0; i < targets.Count; i++)
        {
            Candidate c = targets[i];
            if (c.SizeBytes <= ScreenBytes)
            {
                // The screen read the whole file and is already the answer.
                c.Digest = c.Prefix;
            }
            else
            {
                // long.MaxValue as the budget means the whole file is read. meter.Add gets the
                // bytes read as the file is read, and reports only once at least 4 MB has built
                // up.
                c.Digest = FileDigest.TryCompute(Path.Combine(directoryPath, c.Name), long.MaxValue, meter.Add, ct);
                if (c.Digest == null)
                {
                    tally.Unreadable++;
                }
            }
        }

        // Done holds only bytes counted through the meter, so a read that fails partway still adds
        // what it managed to read.
        tally.BytesRead += meter.Done;
        // The final flush always reports where the meter ended, even when less than one 4 MB step
        // came in after the last report.
        meter.Flush();
    }

    private static List<DuplicateGroup> Build(IReadOnlyList<IReadOnlyList<Candidate>> buckets, string? keepAlwaysName)
    {
        var groups = new List<DuplicateGroup>(buckets.Count);
        for (int i = 0; i < buckets.Count; i++)
        {
            IReadOnlyList<Candidate> bucket = buckets[i];
            var names = new string[bucket.Count];
            // Stays -1 when keepAlwaysName is null or no name in the bucket matches it. The
            // comparison ignores case, as the file system does.
            int located = -1;
            for (int n = 0; n < bucket.Count; n++)
            {
                names[n] = bucket[n].Name;
                if (keepAlwaysName != null && string.Equals(names[n], keepAlwaysName, StringComparison.OrdinalIgnoreCase))
                {
                    located = n;
                }
            }

            // Every name in a bucket has the same size, so the first one's size stands for the
            // group.
            groups.Add(new DuplicateGroup(bucket[0].SizeBytes, names, DuplicateKeepChoice.Choose(names, located)));
        }

        // Largest reclaim first, then by keep name, so the same folder always lists the same way.
        groups.Sort(static (a, b) =>
        {
            // Groups are ordered by reclaimable bytes, descending. Two groups of 3 MB and 8 MB
            // list the 8 MB group first.
            int byReclaim = b.ReclaimableBytes.CompareTo(a.ReclaimableBytes);
            // Ties are broken by an ordinal comparison, so the order does not depend on the
            // current culture.
            return byReclaim != 0 ? byReclaim : string.CompareOrdinal(a.KeepName, b.KeepName);
        });
        return groups;
    }

    private static List<Candidate> Flatten(IReadOnlyList<IReadOnlyList<Candidate>> buckets)
    {
        var result = new List<Candidate>();
        for (int i = 0; i < buckets.Count; i++)
        {
            result.AddRange(buckets[i]);
        }
        return result;
    }

    /// <summary>
    /// Always builds a new list and keeps the input order, which keeps the regrouping
    /// deterministic.
    /// </summary>
    private static List<Candidate> Where(List<Candidate> candidates, Func<Candidate, bool> keep)
    {
        var result = new List<Candidate>(candidates.Count);
        for (int i = 0; i < candidates.Count; i++)
        {
            if (keep(candidates[i]))
            {
                result.Add(candidates[i]);
            }
        }
        return result;
    }

    // One file being worked on. Both digests are grouping keys, so they are kept on the candidate.
    private sealed class Candidate
    {
        public Candidate(string name, long sizeBytes)
        {
            Name = name;
            SizeBytes = sizeBytes;
        }

        public string Name { get; }

        public long SizeBytes { get; }

        public string? Prefix { get; set; }

        public string? Digest { get; set; }
    }

    private sealed class Tally
    {
        public long BytesRead { get; set; }

        public int Unreadable { get; set; }
    }

    /// <summary>
    /// Groups byte counts into progress steps of at least 4 MB, that is 4,194,304 bytes. A 10 MB
    /// file reports about twice while it is read, plus once at the final flush.
    /// </summary>
    private sealed class Meter
    {
        private readonly IProgress<DuplicateScanProgress>? _progress;
        private readonly DuplicateScanPhase _phase;
        private readonly long _total;

        private long _reported;

        public Meter(IProgress<DuplicateScanProgress>? progress, DuplicateScanPhase phase, long total)
        {
            _progress = progress;
            _phase = phase;
            _total = total;
        }

        public long Done { get; private set; }

        public void Add(int bytes)
        {
            Done += bytes;
            // Measured from the last report rather than from zero, so many small additions still
            // report once each threshold is crossed.
            if (Done - _reported >= ProgressStepBytes)
            {
                Flush();
            }
        }

        public void Flush()
        {
            _reported = Done;
            _progress?.Report(new DuplicateScanProgress(_phase, Done, _total));
        }
    }
}
