namespace XView.App.Settings;

// Tiny on-disk record of a background upscale's result. Single-current
// model (matches ReloadModelPreference's overwrite-on-enqueue). Surfaced
// at OnAppLoaded so a result that landed while the app was closed shows
// up as "new version available" rather than looking like an in-progress
// job.
public sealed record PendingUpscaleResult
{
    /// <summary>
    /// Empty defaults keep both strings non-null even if the file omits them.
    /// </summary>
    public string ModelId { get; set; } = "";
    public string Path { get; set; } = "";
}
