/*
 * Checks that the filing undo log survives a restart through FilingUndoStore's journal file. One
 * test files a book with ArchiveFiler, saves the log, loads it into a fresh filer and undoes the
 * move. The other seeds the log directly and shows that a cancelled save leaves the previous
 * journal byte for byte. It also shows that a cut-off journal loads no entries.
 */
using XView.App.Filing;
using XView.Core.Filing;

namespace XView.App.Tests;

/// <summary>The filing undo journal as MainWindow keeps it: saved after each filing, read back at the next start.</summary>
public sealed class FilingJournalTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("xview-filing-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task FiledBookComesBackFromTheJournalAfterARestart()
    {
        string book = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "inbox")).FullName, "vol1.cbz");
        string slot = Directory.CreateDirectory(Path.Combine(_root, "slot1")).FullName;
        string journal = Path.Combine(_root, FilingUndoStore.FileName);
        await File.WriteAllBytesAsync(book, [1, 2, 3, 4]);

        var filer = new ArchiveFiler(new FilingUndoLog(4));
        // The request files the book that is also the open book, from the inbox into slot1.
        FilingResult filed = await filer.FileAwayAsync(
            new FilingRequest { ArchivePath = book, OpenBookPath = book, DestinationFolder = slot }, null, null, default);
        Assert.True(filed.IsFiled);
        await FilingUndoStore.SaveAsync(filer.Undo, journal, default);

        // A new session: a fresh filer whose log comes only from the journal.
        var restarted = new ArchiveFiler(new FilingUndoLog(4));
        // LoadIntoAsync returns how many entries it put into the log: here the one filing just
        // saved.
        Assert.Equal(1, await FilingUndoStore.LoadIntoAsync(restarted.Undo, journal, default));
        // Undo works from the loaded entry alone, which moves the book back and empties the slot.
        FilingResult undone = await restarted.UndoLastAsync(null, default);

        Assert.True(undone.IsFiled);
        Assert.True(File.Exists(book));
        Assert.False(File.Exists(filed.DestinationPath));
    }

    [Fact]
    public async Task AnInterruptedSaveKeepsTheLastJournalAndADamagedOneReadsAsEmpty()
    {
        string journal = Path.Combine(_root, FilingUndoStore.FileName);
        var log = new FilingUndoLog(4);
        // Restore seeds the log directly, with no file moved, which is enough to test the journal.
        log.Restore([new FilingUndoEntry(@"C:\in\a.cbz", @"D:\out\a.cbz")]);
        await FilingUndoStore.SaveAsync(log, journal, default);
        byte[] saved = await File.ReadAllBytesAsync(journal);

        log.Restore([new FilingUndoEntry(@"C:\in\a.cbz", @"D:\out\a.cbz"), new FilingUndoEntry(@"C:\in\b.cbz", @"D:\out\b.cbz")]);
        // The token is cancelled before the call, so the save throws before it replaces the
        // journal.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => FilingUndoStore.SaveAsync(log, journal, new CancellationToken(canceled: true)));
        Assert.Equal(saved, await File.ReadAllBytesAsync(journal));
        // The root holds only the journal, so the interrupted save left no extra file behind.
        Assert.Single(Directory.GetFiles(_root));

        var reread = new FilingUndoLog(4);
        // One entry, not two: the two-entry log from the cancelled save never reached the file.
        Assert.Equal(1, await FilingUndoStore.LoadIntoAsync(reread, journal, default));
        Assert.Equal(@"D:\out\a.cbz", reread.Peek()!.Value.FiledPath);

        // The JSON stops mid-value. Loading it gives 0 entries and does not throw.
        await File.WriteAllTextAsync(journal, "{\"version\":1,\"entries\":[{\"originalPath\":");
        Assert.Equal(0, await FilingUndoStore.LoadIntoAsync(new FilingUndoLog(4), journal, default));
    }
}
