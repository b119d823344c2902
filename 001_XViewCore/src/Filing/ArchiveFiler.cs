namespace XView.Core.Filing;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The host-owned archive-filing service: plans the destination, closes an owned document, runs
/// the move executor, and records an undo entry on success. Planning and probing failures are
/// returned as <see cref="FilingResult"/>.
/// </summary>
public sealed class ArchiveFiler {

    private readonly FilingUndoLog _undoLog;
    private readonly ArchiveMoveExecutor _executor;

    /// <summary>Initializes the filer with a shared undo log and the default executor.</summary>
    /// <param name="undoLog">In-process undo ring shared with the rest of the host session.</param>
    public ArchiveFiler(FilingUndoLog undoLog) : this(undoLog, new ArchiveMoveExecutor()) { }

    /// <summary>Initializes the filer with a shared undo log and explicit executor (for tests).</summary>
    internal ArchiveFiler(FilingUndoLog undoLog, ArchiveMoveExecutor executor) {
        ArgumentNullException.ThrowIfNull(undoLog);
        ArgumentNullException.ThrowIfNull(executor);
        _undoLog = undoLog;
        _executor = executor;
    }

    /// <summary>The undo log this filer records its filing actions to.</summary>
    public FilingUndoLog Undo => _undoLog;

    /// <summary>
    /// Files the supplied path: close an owned document, move the file, and record one session
    /// undo entry on success.
    /// </summary>
    /// <param name="request">Document handoff path, destination folder, and verification mode.</param>
    /// <param name="ownedOpenBook">The open book that owns the file: disposed (released) before the move.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="ct">Cancellation signal.</param>
    public async ValueTask<FilingResult> FileAwayAsync(
        FilingRequest request,
        IAsyncDisposable? ownedOpenBook,
        IProgress<FilingProgress>? progress,
        CancellationToken ct) {

        ArgumentNullException.ThrowIfNull(request);

        FilingPaths.Plan paths = FilingPaths.Create(request);
        if (paths.Outcome != FilingOutcome.Filed || paths.TargetPath is null) {
            // Planning failures return before the book is touched, so the document stays open.
            return (FilingResult.Fail(paths.Outcome, paths.SourcePath, paths.TargetPath, paths.Detail));
        }

        // Cancellation is honoured before closing the book; after that point the close is not
        // undone.
        if (ct.IsCancellationRequested) {
            return (FilingResult.Fail(FilingOutcome.Canceled, paths.SourcePath, paths.TargetPath));
        }

        if (ownedOpenBook is not null) {
            // The book is closed first so that its own handle does not make the exclusive probe
            // below fail as locked.
            await ownedOpenBook.DisposeAsync().ConfigureAwait(false);
        }

        FilingOutcome probe = ProbeExclusive(paths.SourcePath, out string? probeDetail);
        if (probe != FilingOutcome.Filed) {
            // The final true marks that the book was already closed, so the caller knows to reopen
            // it even on failure.
            return (FilingResult.Fail(probe, paths.SourcePath, paths.TargetPath, probeDetail, true));
        }

        FilingResult moved = await _executor.MoveAsync(paths.SourcePath, paths.TargetPath, request.Verification, progress, ct).ConfigureAwait(false);
        // Set whatever the move outcome, because the close above has already happened.
        moved = moved with { BookWasClosed = true };
        if (moved.IsFiled) {
            // The executor may have filed under a different name than planned; the undo entry
            // records where the file really went.
            string destination = moved.DestinationPath ?? paths.TargetPath;
            _undoLog.Push(new FilingUndoEntry(paths.SourcePath, destination));
        }
        return (moved);
    }

    /// <summary>
    /// Undoes the most-recent successful filing action by moving the filed file back to its
    /// exact pre-filing path. The entry is popped only after the move succeeds; any failure leaves
    /// the ring entry intact for a retry. The caller is responsible for reopening the restored
    /// path if it wants the live image on screen.
    /// </summary>
    /// <param name="progress">Optional progress reports bound to the restore move's own percentages.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Success with the restored path, or a typed failure.</returns>
    public async ValueTask<FilingResult> UndoLastAsync(IProgress<FilingProgress>? progress, CancellationToken ct) {
        // Peek rather than pop, so that any failure below leaves the entry for another try.
        FilingUndoEntry? peeked = _undoLog.Peek();
        if (peeked is not { } entry) {
            return (FilingResult.Fail(FilingOutcome.NothingToUndo, null, null));
        }

        FilingPaths.Plan paths = FilingPaths.CreateForRestore(entry.FiledPath, entry.OriginalPath);
        if (paths.Outcome != FilingOutcome.Filed || paths.TargetPath is null) {
            return (FilingResult.Fail(paths.Outcome, entry.FiledPath, entry.OriginalPath, paths.Detail));
        }

        FilingOutcome probe = ProbeExclusive(paths.SourcePath, out string? probeDetail);
        if (probe != FilingOutcome.Filed) {
            return (FilingResult.Fail(probe, paths.SourcePath, paths.TargetPath, probeDetail));
        }

        // The restore always verifies content, whatever mode the original filing used.
        FilingResult restored = await _executor.MoveAsync(paths.SourcePath, paths.TargetPath, FilingVerification.Content, progress, ct).ConfigureAwait(false);
        if (restored.IsFiled) {
            _undoLog.TryPop(out _);
        }
        return (restored);
    }

    /// <summary>
    /// Opening with FileShare.None succeeds only when no other process holds the file, so a lock is
    /// found before the move starts.
    /// </summary>
    private static FilingOutcome ProbeExclusive(string path, out string? detail) {
        detail = null;
        try {
            using FileStream probe = new(path, new FileStreamOptions {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.None,
                BufferSize = 0,
            });
            return (FilingOutcome.Filed);
        }
        catch (FileNotFoundException missing) {
            detail = missing.Message;
            return (FilingOutcome.SourceMissing);
        }
        catch (DirectoryNotFoundException gone) {
            detail = gone.Message;
            return (FilingOutcome.SourceMissing);
        }
        catch (UnauthorizedAccessException denied) {
            detail = denied.Message;
            return (FilingOutcome.PermissionDenied);
        }
        catch (IOException locked) {
            detail = locked.Message;
            var mapped = FilingFailureMap.FromHResult(locked.HResult);
            // An I/O error that the map does not classify counts as a lock, never as success.
            return (mapped == FilingOutcome.Filed ? FilingOutcome.SourceLocked : mapped);
        }
    }
}
