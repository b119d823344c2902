/*
 * Tests moving the open book into a destination folder and undoing the move, handling name
 * collisions, and the delete policy. Each instance writes in/book.cbz, containing "book", and an
 * empty slot folder under a temp directory. DeletingEraser removes files permanently but echoes
 * the recycle flag it was given, so WasRecycled reflects the request rather than a real bin.
 */
using XView.Core.Filing;
using XView.Native;

namespace XView.Core.Tests;

/// <summary>Deletes outright, in place of the shell that only runs on Windows.</summary>
internal sealed class DeletingEraser : IBookFileEraser
{
    /// <summary>
    /// The result repeats sendToRecycleBin as given, even though the file is removed permanently.
    /// </summary>
    public BookDeleteResult DeleteFile(string path, bool sendToRecycleBin)
    {
        File.Delete(path);
        return BookDeleteResult.Deleted(path, sendToRecycleBin);
    }
}

public sealed class FilingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("xview-filing-").FullName;
    private readonly string _book;
    private readonly string _slot;

    public FilingTests()
    {
        _book = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "in")).FullName, "book.cbz");
        _slot = Directory.CreateDirectory(Path.Combine(_dir, "slot")).FullName;
        File.WriteAllText(_book, "book");
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The archive and the open book are the same file, so filing moves the book that is currently
    /// open.
    /// </summary>
    private FilingRequest Request(CollisionPolicy collision = CollisionPolicy.AutoSuffix)
        => new() { ArchivePath = _book, OpenBookPath = _book, DestinationFolder = _slot, Collision = collision };

    [Fact]
    public async Task FiledBookComesBackOnUndo()
    {
        var filer = new ArchiveFiler(new FilingUndoLog());

        FilingResult filed = await filer.FileAwayAsync(Request(), null, null, CancellationToken.None);
        Assert.Equal(FilingOutcome.Filed, filed.Outcome);
        Assert.Equal(Path.Combine(_slot, "book.cbz"), filed.DestinationPath);
        Assert.False(File.Exists(_book));

        // A new file in the old place blocks the undo, and the entry waits for a retry.
        File.WriteAllText(_book, "other");
        // Undo refuses with NameCollision while the original path is occupied, and the log keeps
        // the entry so it can be retried.
        Assert.Equal(FilingOutcome.NameCollision, (await filer.UndoLastAsync(null, CancellationToken.None)).Outcome);
        Assert.Equal(1, filer.Undo.Count);
        File.Delete(_book);

        // Once the path is clear, undo restores the original content and empties the log; a
        // further undo finds nothing to undo.
        Assert.True((await filer.UndoLastAsync(null, CancellationToken.None)).IsFiled);
        Assert.Equal("book", File.ReadAllText(_book));
        Assert.Equal(0, filer.Undo.Count);
        Assert.Equal(FilingOutcome.NothingToUndo, (await filer.UndoLastAsync(null, CancellationToken.None)).Outcome);
    }

    [Theory]
    [InlineData(CollisionPolicy.AutoSuffix, FilingOutcome.Filed)]
    [InlineData(CollisionPolicy.Skip, FilingOutcome.Skipped)]
    [InlineData(CollisionPolicy.Report, FilingOutcome.NameCollision)]
    public async Task NameCollisionFollowsThePolicy(CollisionPolicy collision, FilingOutcome expected)
    {
        // A file already in the slot must survive under every policy.
        File.WriteAllText(Path.Combine(_slot, "book.cbz"), "occupant");

        FilingResult result = await new ArchiveFiler(new FilingUndoLog()).FileAwayAsync(Request(collision), null, null, CancellationToken.None);

        Assert.Equal(expected, result.Outcome);
        Assert.Equal("occupant", File.ReadAllText(Path.Combine(_slot, "book.cbz")));
        Assert.Equal(expected != FilingOutcome.Filed, File.Exists(_book));
        // AutoSuffix files the book as "book (2).cbz"; Skip and Report leave it where it was.
        Assert.Equal(expected == FilingOutcome.Filed, File.Exists(Path.Combine(_slot, "book (2).cbz")));
    }

    [Fact]
    public async Task DeleteAsksOnlyUnderTheConfirmingPolicy()
    {
        var eraser = new BookEraser(new DeletingEraser(), _ => RecycleBinVolume.Unknown);
        // The volume reports Unknown; whether the book can be recycled comes from CheckRecycle.
        bool canRecycle = eraser.CheckRecycle(_book).CanRecycle;

        // Asks first: unanswered, nothing happens; confirmed, the book goes to the bin.
        Assert.True(BookDeletePolicy.NeedsConfirmation(BookDeleteMode.RecycleAfterConfirm, canRecycle));
        BookDeleteAction declined = BookDeletePolicy.Resolve(BookDeleteMode.RecycleAfterConfirm, confirmed: false, canRecycle);
        // A declined confirmation leaves the book in place and reports Canceled.
        Assert.Equal(BookDeleteError.Canceled, (await eraser.EraseAsync(_book, declined, null, CancellationToken.None)).Error);
        Assert.True(File.Exists(_book));
        BookDeleteAction confirmed = BookDeletePolicy.Resolve(BookDeleteMode.RecycleAfterConfirm, confirmed: true, canRecycle);
        BookDeleteResult recycled = await eraser.EraseAsync(_book, confirmed, null, CancellationToken.None);
        Assert.True(recycled.IsDeleted && recycled.WasRecycled);

        // Doesn't ask: deleted outright.
        File.WriteAllText(_book, "book");
        Assert.False(BookDeletePolicy.NeedsConfirmation(BookDeleteMode.DeletePermanently));
        BookDeleteAction permanent = BookDeletePolicy.Resolve(BookDeleteMode.DeletePermanently, confirmed: false);
        BookDeleteResult deleted = await eraser.EraseAsync(_book, permanent, null, CancellationToken.None);
        Assert.True(deleted.IsDeleted && !deleted.WasRecycled);
        Assert.False(File.Exists(_book));
    }

    [Fact]
    public async Task DeleteRefusesAHeldBookAndABinlessVolume()
    {
        var eraser = new BookEraser(new DeletingEraser(), _ => new RecycleBinVolume(0, 0, false, VolumeRecycles: false));

        // A drive without a bin makes even the silent policy ask, since the delete would be permanent.
        Assert.True(BookDeletePolicy.NeedsConfirmation(BookDeleteMode.RecycleSilently, eraser.CheckRecycle(_book).CanRecycle));
        // Recycle on a volume without a bin fails with WouldBePermanent instead of deleting.
        Assert.Equal(BookDeleteError.WouldBePermanent, (await eraser.EraseAsync(_book, BookDeleteAction.Recycle, null, CancellationToken.None)).Error);

        // Sharing Read only, with no delete sharing, keeps the book held; the eraser must report
        // Locked, and the file must remain.
        using (new FileStream(_book, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Assert.Equal(BookDeleteError.Locked, (await eraser.EraseAsync(_book, BookDeleteAction.Permanent, null, CancellationToken.None)).Error);
        }
        Assert.True(File.Exists(_book));
    }
}
