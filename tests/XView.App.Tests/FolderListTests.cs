using XView.App.Overlays;
using XView.App.Settings;

namespace XView.App.Tests;

/// <summary>The folder list's width, opacity and dock rules, as the overlay and the settings load use them.</summary>
public sealed class FolderListTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("xview-folderlist-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task AStoredPanelComesBackWithinItsBoundsOnItsEdge()
    {
        string path = Path.Combine(_folder, "settings.json");
        File.WriteAllText(path, $$"""
            { "schemaVersion": {{AppSettings.CurrentSchemaVersion}},
              "view": { "folderListWidth": 5000, "folderListOpacity": 0, "folderListDockRight": true } }
            """);

        var view = (await new SettingsStore(path, SettingsMigrator.Default).LoadAsync(CancellationToken.None)).Settings.View;

        Assert.Equal(FolderListWidth.Maximum, view.FolderListWidth);
        Assert.Equal(FolderListOpacity.Minimum, view.FolderListOpacity);
        Assert.True(view.FolderListDockRight);
    }

    [Theory]
    [InlineData(248, 100, 1200, 348)]
    [InlineData(248, 500, 1400, 560)]
    // At most half the viewport, but never under the minimum, even when half is less.
    [InlineData(248, 300, 800, 400)]
    [InlineData(248, 0, 200, 140)]
    // Before the first layout only the plain bounds apply; a broken delta or width changes nothing.
    [InlineData(248, 400, 0, 560)]
    [InlineData(300, double.NaN, 800, 300)]
    [InlineData(double.PositiveInfinity, 0, 800, FolderListWidth.Default)]
    public void TheSplitterResizesWithinTheBoundsAndHalfTheViewport(double width, double delta, double viewport, double expected) =>
        Assert.Equal(expected, FolderListWidth.Resize(width, delta, viewport));

    [Theory]
    [InlineData(0.4, 0.4)]
    [InlineData(1.5, FolderListOpacity.Maximum)]
    [InlineData(double.NaN, FolderListOpacity.Default)]
    public void OpacityStaysVisibleAndOpaqueAtMost(double opacity, double expected) =>
        Assert.Equal(expected, FolderListOpacity.Clamp(opacity));

    [Theory]
    // A 200-wide panel dropped at 350 in an 800 viewport has its centre right of the middle.
    [InlineData(350, 200, 800, false, true)]
    // Centred exactly on the middle docks right.
    [InlineData(300, 200, 800, false, true)]
    // Dragged 700 left from its right-edge home (1200 - 248).
    [InlineData(252, 248, 1200, true, false)]
    // Before layout or with broken geometry the current edge stays.
    [InlineData(100, 0, 800, true, true)]
    [InlineData(double.NaN, 200, 800, true, true)]
    public void ThePanelDocksToTheEdgeItsCentreIsNearest(double left, double width, double viewport, bool wasRight, bool expected) =>
        Assert.Equal(expected, FolderListDock.Resolve(left, width, viewport, wasRight));
}
