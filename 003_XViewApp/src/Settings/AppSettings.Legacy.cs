namespace XView.App.Settings;

// Wire-format DTOs. Only $(AppData)\XView\settings.json sees these shapes;
// SettingsWriter projects them into the flat-key KV file at startup, so
// nothing else in the codebase should reference a *Settings record.
// PreferenceStore is the runtime read path and stays flat-key.

internal sealed record AppSettings
{
    /// <summary>
    /// Every section is nullable, so a file missing a key deserializes that section as null and
    /// readers must handle that.
    /// </summary>
    public UiSettings? Ui { get; set; }
    public ReadingHistory? ReadingHistory { get; set; }
    public RecompressPreferences? RecompressPreferences { get; set; }
    /// <summary>
    /// The camel-case policy writes this as "translatePreferences"; renaming the property changes
    /// the key on disk.
    /// </summary>
    public TranslatePreferences? TranslatePreferences { get; set; }
    public PendingUpscaleResult? PendingUpscaleResult { get; set; }
}

internal sealed record UiSettings
{
    public ReaderViewSettings? ReaderView { get; set; }
    public SelectableModeSettings? Crop { get; set; }
}

internal sealed record ReaderViewSettings
{
    public bool MaximizeImageSize { get; set; }
}

internal sealed record SelectableModeSettings
{
    public bool Persist { get; set; }
}

internal sealed record ReadingHistory
{
    public string? LastBookPath { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a missing or absent key never leaves this null.
    /// </summary>
    public IReadOnlyList<RecentBook> RecentBooks { get; set; } = [];

    // System.Text.Json POCO extension-data pattern (MS standard). Catches
    // unrecognized wire keys on deserialize (e.g. legacy `velocityRamp`
    // rows) and re-emits them on serialize. Settings file otherwise
    // disappears wholesale on the first forward-compat parse failure.
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Unknown { get; set; }
}

internal sealed record RecentBook
{
    /// <summary>
    /// Defaults to an empty string so the non-nullable Path is never null when the key is absent.
    /// </summary>
    public string Path { get; set; } = "";
    /// <summary>
    /// Falls back to 0, the first page, when the key is missing.
    /// </summary>
    public int PageIndex { get; set; }
    public DateTimeOffset LastOpenedUtc { get; set; }

    // Forward-compat: leftover wire keys preserved on round-trip.
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Unknown { get; set; }
}

// Sticky user preferences. These predate the flat-key migration and
// don't fit typed settings.json (they're win32 picker state + a tiny
// string record from an unfinished translate flow).
internal sealed record RecompressPreferences
{
    /// <summary>
    /// Null means no quality has been chosen yet, which stays distinct from an explicit 0.
    /// </summary>
    public int? LastQuality { get; set; }
}

// Tiny on-disk record of a background upscale's result. Single-current
// model (matches ReloadModelPreference's overwrite-on-enqueue). Surfaced
// at OnAppLoaded so a result that landed while the app was closed shows
// up as "new version available" rather than looking like an in-progress
// job.
internal sealed record PendingUpscaleResult
{
    /// <summary>
    /// Empty defaults keep both strings non-null even if the file omits them.
    /// </summary>
    public string ModelId { get; set; } = "";
    public string Path { get; set; } = "";
}

internal sealed record TranslatePreferences
{
    // Provider id of the last engine the user (or fallback) ran. Stored
    // for surfacing in the menu, not consumed by the run-time router.
    public string? LastProvider { get; set; }
}
