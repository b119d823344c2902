/*
 * Drives SettingsStore the way the App does at start, with each store reading only the file on
 * disk. The tests cover a missing file, a save and load round trip with its last-good copy, and
 * migration of older schemas. Properties this build does not know are kept on the next save. A
 * corrupt file is moved aside and the last-good copy takes its place, or, when that copy is gone
 * too, the defaults.
 */
using XView.App.Settings;
using XView.Render.Layout;

namespace XView.App.Tests;

/// <summary>The settings file through <see cref="SettingsStore"/>, as the App loads it at start.</summary>
public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("xview-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string FilePath => Path.Combine(_folder, "settings.json");

    /// <summary>
    /// Every call builds a new store, so no state is carried between a save and the next load.
    /// </summary>
    private SettingsStore Store() => new(FilePath, SettingsMigrator.Default);

    [Fact]
    public async Task SavedSettingsLoadBackAndTheReadBytesBecomeTheLastGoodCopy()
    {
        // No file yet: the status is NotFound with no message, and its Settings serve as the base
        // for the values below.
        var missing = await Store().LoadAsync(CancellationToken.None);
        Assert.Equal(SettingsLoadStatus.NotFound, missing.Status);
        Assert.Null(missing.Message);

        // The with expressions copy the records and change only the listed values, so the round
        // trip checks one field of each section.
        var settings = missing.Settings with
        {
            View = missing.Settings.View with { ViewMode = ViewModeKind.Webtoon, ZoomStep = 1.5 },
            Upscale = missing.Settings.Upscale with { Endpoint = "http://127.0.0.1:8000", Scale = 3 },
            Pending = missing.Settings.Pending with { UndoDepth = 5, RestoreWindowPlacement = false },
            Filing = missing.Settings.Filing with { Slots = [new FilingSlot { Folder = "/books/done", Label = "done" }] },
        };
        await Store().SaveAsync(settings, CancellationToken.None);
        var loaded = await Store().LoadAsync(CancellationToken.None);

        Assert.Equal(SettingsLoadStatus.Loaded, loaded.Status);
        Assert.Equal(ViewModeKind.Webtoon, loaded.Settings.View.ViewMode);
        Assert.Equal(1.5, loaded.Settings.View.ZoomStep);
        Assert.Equal("http://127.0.0.1:8000", loaded.Settings.Upscale.Endpoint);
        Assert.Equal(3, loaded.Settings.Upscale.Scale);
        // The settings dialog's values outside the sections come back at the next start.
        Assert.Equal(5, loaded.Settings.Pending.UndoDepth);
        Assert.False(loaded.Settings.Pending.RestoreWindowPlacement);
        // The normalizer fills the four slots whatever the file holds.
        Assert.Equal(["/books/done", "", "", ""], loaded.Settings.Filing.Slots.Select(slot => slot.Folder));
        // A successful load copies the exact bytes it read to the last-good path.
        Assert.Equal(File.ReadAllBytes(FilePath), File.ReadAllBytes(LastGoodBackup.PathFor(FilePath)));
    }

    /// <summary>
    /// The first row has no schemaVersion and reads as version 0. The second is version 1 and holds
    /// a top-level and a filing destinationFolder at once.
    /// </summary>
    [Theory]
    [InlineData("""{ "destinationFolder": "/in", "view": { "viewMode": "Carousel" }, "fromNewerBuild": 7 }""", 0)]
    [InlineData("""{ "schemaVersion": 1, "destinationFolder": "/top", "filing": { "destinationFolder": "/in" }, "fromNewerBuild": 7 }""", 1)]
    public async Task OlderFilesAreMigratedAndWhatThisBuildDoesNotKnowIsKept(string json, int version)
    {
        File.WriteAllText(FilePath, json);

        var report = await Store().LoadAsync(CancellationToken.None);

        Assert.Equal(SettingsLoadStatus.Loaded, report.Status);
        // FileSchemaVersion reports what was on disk, while the loaded settings always carry the
        // current version.
        Assert.Equal(version, report.FileSchemaVersion);
        Assert.Equal(AppSettings.CurrentSchemaVersion, report.Settings.SchemaVersion);
        // The old single destination becomes slot 0; filing's own value wins over the top-level one.
        Assert.Equal(["/in", "", "", ""], report.Settings.Filing.Slots.Select(slot => slot.Folder));
        // A view mode this build does not know reads as the first one instead of failing the file.
        Assert.Equal(ViewModeKind.Single, report.Settings.View.ViewMode);

        await Store().SaveAsync(report.Settings, CancellationToken.None);
        // The unknown property is written back on save, in the saved file's own formatting.
        Assert.Contains("\"fromNewerBuild\": 7", File.ReadAllText(FilePath));
    }

    [Fact]
    public async Task ACorruptFileIsMovedAsideAndTheLastGoodCopyIsUsed()
    {
        await Store().SaveAsync(AppSettings.Default with { RasterCacheGigabytes = 5 }, CancellationToken.None);
        // This load is what writes the last-good copy of the settings with 5 that were just saved.
        await Store().LoadAsync(CancellationToken.None);
        // The JSON stops after "view":, so it cannot be parsed at all.
        const string broken = """{ "schemaVersion": 2, "view": """;
        File.WriteAllText(FilePath, broken);

        var restored = await Store().LoadAsync(CancellationToken.None);

        Assert.Equal(SettingsLoadStatus.RestoredFromBackup, restored.Status);
        Assert.Equal(5, restored.Settings.RasterCacheGigabytes);
        Assert.NotNull(restored.Error);
        // The broken file leaves its place, and its text stays at BackupPath.
        Assert.False(File.Exists(FilePath));
        Assert.Equal(broken, File.ReadAllText(restored.BackupPath!));

        // With no good copy either, the defaults are used and the message says where the file went.
        File.Delete(LastGoodBackup.PathFor(FilePath));
        // "[]" parses as JSON but is not a settings object, and with no good copy the load falls
        // back to the defaults.
        File.WriteAllText(FilePath, "[]");
        var recovered = await Store().LoadAsync(CancellationToken.None);

        Assert.Equal(SettingsLoadStatus.Recovered, recovered.Status);
        // 3 is the default, not the 5 saved earlier, which shows nothing came from a backup.
        Assert.Equal(3, recovered.Settings.RasterCacheGigabytes);
        Assert.Contains(recovered.BackupPath!, recovered.Message);
        // Recovering does not make a new last-good copy from the bad file.
        Assert.False(File.Exists(LastGoodBackup.PathFor(FilePath)));
    }
}
