using System.Text.Json.Serialization;

using XView.Abstractions;
using XView.Core.Library;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App.Settings;

/// <summary>
/// The user's view preferences.
/// </summary>
public sealed record ViewPreferences
{
    /// <summary>The default <see cref="ZoomStep"/>: ×1.2 per tick.</summary>
    public const double DefaultZoomStep = 1.2;

    /// <summary>
    /// The smallest zoom step: ×1.01 per tick.
    /// </summary>
    public const double MinZoomStep = 1.01;

    /// <summary>
    /// The largest zoom step: ×4 per tick.
    /// </summary>
    public const double MaxZoomStep = 4.0;

    /// <summary>
    /// The default <see cref="PageRepeatVisibleSeconds"/>.
    /// </summary>
    public const double DefaultPageRepeatVisibleSeconds = 0.01;

    /// <summary>
    /// The smallest accepted <see cref="PageRepeatVisibleSeconds"/>.
    /// </summary>
    public const double MinPageRepeatVisibleSeconds = 0.001;

    /// <summary>
    /// The largest accepted <see cref="PageRepeatVisibleSeconds"/>.
    /// </summary>
    public const double MaxPageRepeatVisibleSeconds = 1.0;

    /// <summary>
    /// Read leniently so an unrecognized value in the file does not make the whole preferences file
    /// fail to load.
    /// </summary>
    [JsonConverter(typeof(LenientEnumConverter<ViewModeKind>))]
    public ViewModeKind ViewMode { get; set; }

    /// <summary>
    /// Read leniently, like the other enum settings, so one bad value does not block the rest.
    /// </summary>
    [JsonConverter(typeof(LenientEnumConverter<FitMode>))]
    public FitMode Fit { get; set; } = FitMode.FitScreen;

    /// <summary>
    /// Read leniently so a value written by another build does not stop loading.
    /// </summary>
    [JsonConverter(typeof(LenientEnumConverter<ReadingDirection>))]
    public ReadingDirection Direction { get; set; }

    /// <summary>
    /// Whether the window stays above other windows.
    /// </summary>
    public bool AlwaysOnTop { get; set; }

    /// <summary>
    /// Whether Esc minimizes the window instead of closing it.
    /// </summary>
    public bool MinimizeOnEscape { get; set; } = true;

    /// <summary>
    /// Whether the top toolbar stays while chrome is collapsed. Defaults to pinned.
    /// </summary>
    public bool ToolbarPinned { get; set; } = true;

    /// <summary>
    /// Whether the folder list stays pinned. Unpinned by default.
    /// </summary>
    public bool FolderListPinned { get; set; }

    /// <summary>
    /// The folder list's width, in logical pixels.
    /// </summary>
    public double FolderListWidth { get; set; } = XView.App.Overlays.FolderListWidth.Default;

    /// <summary>
    /// Whether the folder list sits on the right edge instead of the left.
    /// </summary>
    public bool FolderListDockRight { get; set; }

    /// <summary>The locate filter as last typed.</summary>
    public string FolderListFilter { get; set; } = string.Empty;

    /// <summary>The file kinds the person unchecked in the extension menu.</summary>
    public string FolderListUncheckedExtensions { get; set; } = string.Empty;

    /// <summary>The added extension rows.</summary>
    public string FolderListCustomExtensions { get; set; } = string.Empty;

    /// <summary>
    /// The folder list's opacity.
    /// </summary>
    public double FolderListOpacity { get; set; } = XView.App.Overlays.FolderListOpacity.Default;

    /// <summary>
    /// Read leniently so an unknown sort key does not fail the load.
    /// </summary>
    [JsonConverter(typeof(LenientEnumConverter<BookListSortKey>))]
    public BookListSortKey FolderListSort { get; set; } = BookListSortKey.Name;

    /// <summary>
    /// When true, the order given by FolderListSort is reversed.
    /// </summary>
    public bool FolderListSortDescending { get; set; }

    /// <summary>
    /// How much one wheel tick scales the page: 1.2 is ×1.2 per tick.
    /// </summary>
    public double ZoomStep { get; set; } = DefaultZoomStep;

    /// <summary>
    /// How long a repeated page stays visible, in seconds; MinPageRepeatVisibleSeconds and
    /// MaxPageRepeatVisibleSeconds bound the accepted values.
    /// </summary>
    public double PageRepeatVisibleSeconds { get; set; } = DefaultPageRepeatVisibleSeconds;

    /// <summary>
    /// Whether the resource meter is shown. Off by default.
    /// </summary>
    public bool ShowResourceMeter { get; set; }

    /// <summary>
    /// Keys this version does not understand, kept verbatim so rewriting the file never deletes
    /// what a newer build wrote.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Unknown { get; set; }
}
