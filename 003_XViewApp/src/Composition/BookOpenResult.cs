using XView.Abstractions;
using XView.App.Rendering;
using XView.App.Settings;
using XView.Core.Geo;
using XView.Core.Pipeline;
using XView.Core.Sources;

namespace XView.App.Composition;

/// <summary>Result of opening a user-supplied path — a book (<see cref="Provider"/> owns the read
/// stack) or, for RAW, a decoded view (<see cref="Raster"/> owns its volume). Exactly one of the
/// two is set on success; <see cref="IsRaster"/> discriminates the union.</summary>
public readonly record struct BookOpenResult(
    PageProvider? Provider,
    string? Title,
    OpenError Error,
    string? Detail)
{
    internal RasterView? Raster { get; init; }

    // Georeference of the opened content, when one is known.
    public GeoReference Geo { get; init; }

    // Book-only adjustments, deliberately absent from arbitrary-image results.
    internal ImagePreferences? EmbeddedImage { get; init; }
    /// <summary>
    /// Zero when not set, which opens at the first page.
    /// </summary>
    internal int InitialPageIndex { get; init; }
    internal FolderPagePaths? FolderPagePaths { get; init; }

    // True when the open succeeded and the user should see the image — book or RAW.
    public bool IsSuccess => (Provider is not null || Raster is not null) && Error == OpenError.None;

    // True when Raster (rather than Provider) carries the opened content.
    public bool IsRaster => Raster is not null;

    /// <summary>Result for the RAW leg — <see cref="Error"/> stays None and <see cref="Title"/>
    /// carries the given title.</summary>
    internal static BookOpenResult ForRaster(RasterView ownedView, string title, GeoReference geo)
        => new(Provider: null, title, OpenError.None, Detail: null) { Raster = ownedView, Geo = geo };

    /// <summary>
    /// Both content slots stay null, so IsSuccess is false even if error were None.
    /// </summary>
    public static BookOpenResult Fail(string? title, OpenError error, string? detail) => new(null, title, error, detail);
}
