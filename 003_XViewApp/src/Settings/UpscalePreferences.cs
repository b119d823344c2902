/*
 * Holds upscaling settings as a mutable record whose property initializers supply the default
 * values. These cover the engine, endpoint and models, scale, face and texture options, output
 * format and quality, archive compression and concurrency, work folder, and the pending comparison
 * and decision action.
 */
using XView.App.Upscale;

namespace XView.App.Settings;

public sealed record UpscalePreferences
{
    public UpscaleEngineKind Engine { get; set; }

    public string Endpoint { get; set; } = "http://203.0.113.10:8000";

    public string ModelId { get; set; } = "realesr-animevideov3";

    /// <summary>
    /// The list starts with one entry, equal to the ModelId default.
    /// </summary>
    public IReadOnlyList<string> ModelIds { get; set; } = ["realesr-animevideov3"];

    public IReadOnlyList<string> LocallyUnsupportedModels { get; set; } = Array.Empty<string>();

    public int Scale { get; set; } = 4;

    public bool RestoreFace { get; set; }

    public bool EnhanceTexture { get; set; } = true;

    public bool RunInBackground { get; set; }

    public string OutputFormat { get; set; } = "jpg";

    public int Quality { get; set; } = 90;

    public UpscaleArchiveCompression ArchiveCompression { get; set; } = UpscaleArchiveCompression.Normal;

    public int ArchiveConcurrency { get; set; } = 4;

    /// <summary>
    /// The work folder defaults to an empty string rather than to any path.
    /// </summary>
    public string WorkRoot { get; set; } = string.Empty;

    public bool ApiKeyInitialized { get; set; }

    public PendingUpscaleComparison? PendingComparison { get; set; }

    public UpscaleDecisionAction PreferredDecisionAction { get; set; }
}
