using XView.Abstractions;
using XView.App.Diagnostics;
using XView.App.Settings;
using XView.Core.Geo;
using XView.Core.Pipeline;
using XView.Core.Raster;
using XView.Core.Sources;

namespace XView.App.Composition;

// Turns a user-supplied path into an opened book. The opener is a fresh instance per open
// attempt; RAW content goes through its own raster opener.
public sealed class BookOpener
{
    private readonly AppServices _services;
    private readonly RasterOpener _raster;
    /// <summary>
    /// These counters are per instance; since each open gets a fresh opener, they start at zero for
    /// every attempt.
    /// </summary>
    private int _sourceMarked;
    private int _preparedMarked;

    public BookOpener(AppServices services, RasterBakeService bakery)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(bakery);
        _services = services;
        _raster = new RasterOpener(services, bakery);
    }

    /// <summary>
    /// Opens <paramref name="path"/> as a book (archive, folder, or an image in its folder) or,
    /// for a TIFF or an image too large for one page buffer, as a raster view.
    /// </summary>
    public async Task<BookOpenResult> OpenAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string title = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        if (!Directory.Exists(path) && RasterModeProbe.BelongsToRasterAxis(path, _services.Decoders))
        {
            return _raster.Open(path);
        }

        OpenResult opened = await _services.Sources
            .OpenAsync(_services.NextBookId(), path, new OpenOptions(), cancellationToken)
            .ConfigureAwait(false);
        StartupTrace.MarkOnce("book-source", ref _sourceMarked);
        if (!opened.IsSuccess || opened.Source is null)
        {
            return BookOpenResult.Fail(title, opened.Error, opened.Detail);
        }

        // The folder source is the only one that starts inside its book (the image that was opened)
        // and whose pages are files the window can name.
        var folder = opened.Source as FolderPageSource;
        // PageProvider (Core pipeline) owns the source from here on.
        var provider = new PageProvider(opened.Source, _services.Decoders, _services.Pool, new PageProviderOptions());
        StartupTrace.MarkOnce("book-provider", ref _preparedMarked);
        return new BookOpenResult(provider, title, OpenError.None, null)
        {
            Geo = TiffPath.Is(path) ? GeoTiffFile.Read(path) : GeoReference.None,
            EmbeddedImage = ArchiveImagePreferences.Read(path),
            InitialPageIndex = folder?.InitialPageIndex ?? 0,
            FolderPagePaths = folder?.PagePaths,
        };
    }
}
