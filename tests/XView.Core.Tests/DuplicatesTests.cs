/*
 * Tests the duplicate scanner and sweeper on 70,000-byte files in a per-test temp folder. Book
 * writes the same seeded random bytes on every call, so two files differ only when their last byte
 * is changed. The scan must group identical files and keep the named one. The sweeper, deleting
 * through DeletingEraser, must remove only the pairs it can confirm and report every other pair as
 * a failure.
 */
using XView.Core.Duplicates;
using XView.Native;

namespace XView.Core.Tests;

public sealed class DuplicatesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("xview-dup-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // Larger than the 64 KB screen, so only the whole-file digest tells "c" from "a".
    private string Book(string name, byte last = 0)
    {
        var bytes = new byte[70_000];
        // Seed 7 gives identical content on every call, so only the last byte tells files apart.
        new Random(7).NextBytes(bytes);
        bytes[^1] = last;
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task ScanFindsOneGroupAndSweepKeepsTheNamedCopy()
    {
        Book("a.cbz");
        Book("a (2).cbz");
        Book("c.cbz", last: 1);

        // "a (2).cbz" is passed as the name to keep, and the group's KeepName must follow it.
        DuplicateScanResult scan = await DuplicateScanner.ScanAsync(_dir, "a (2).cbz", null, CancellationToken.None);

        Assert.True(scan.IsSuccess);
        Assert.Equal(3, scan.FilesExamined);
        DuplicateGroup group = Assert.Single(scan.Groups);
        Assert.Equal(["a (2).cbz", "a.cbz"], group.FileNames.Order());
        Assert.Equal("a (2).cbz", group.KeepName);

        // One removal for each group member other than the kept file, each pairing the kept name
        // with the file to delete.
        var removals = group.FileNames.Where(n => n != group.KeepName).Select(n => new DuplicateRemoval(group.KeepName, n)).ToList();
        DuplicateSweepResult swept = await new DuplicateSweeper(new DeletingEraser()).SweepAsync(_dir, removals, false, null, CancellationToken.None);

        Assert.Equal(["a.cbz"], swept.Removed);
        // The bytes freed equal exactly one 70,000-byte file.
        Assert.Equal(70_000, swept.BytesFreed);
        Assert.Empty(swept.Failures);
        Assert.True(File.Exists(Path.Combine(_dir, "a (2).cbz")));
        Assert.False(File.Exists(Path.Combine(_dir, "a.cbz")));
    }

    [Fact]
    public async Task SweepLeavesEveryPairItCannotProve()
    {
        Book("a.cbz");
        Book("b.cbz", last: 1); // changed since the scan
        Book("c.cbz");
        // A volume reporting no recycle bin, used for the recycle attempt below.
        var sweeper = new DuplicateSweeper(new DeletingEraser(), _ => new RecycleBinVolume(0, 0, false, VolumeRecycles: false));

        // Each pair must fail for its own reason: different content, the same file reached through
        // "./", and a missing file.
        DuplicateSweepResult permanent = await sweeper.SweepAsync(_dir,
            [new("a.cbz", "b.cbz"), new("a.cbz", "./a.cbz"), new("a.cbz", "gone.cbz")], false, null, CancellationToken.None);
        // Recycling on a volume without a bin is refused as WouldBePermanent rather than deleted.
        DuplicateSweepResult recycled = await sweeper.SweepAsync(_dir, [new("a.cbz", "c.cbz")], true, null, CancellationToken.None);

        Assert.Empty(permanent.Removed);
        Assert.Equal(
            [(DuplicateSweepError.ContentDiffers, "Different"), (DuplicateSweepError.ContentDiffers, "SameFile"), (DuplicateSweepError.NotFound, "Missing")],
            permanent.Failures.Select(f => (f.Error, f.Detail)));
        Assert.Equal(DuplicateSweepError.WouldBePermanent, Assert.Single(recycled.Failures).Error);
        // All three files must still exist after both sweeps.
        Assert.Equal(3, Directory.GetFiles(_dir).Length);

        DuplicateScanResult missing = await DuplicateScanner.ScanAsync(Path.Combine(_dir, "none"), null, null, CancellationToken.None);
        Assert.Equal(DuplicateScanError.DirectoryNotFound, missing.Error);
    }
}
