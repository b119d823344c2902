namespace XView.App.Upscale;

/// <summary>
/// Snapshot of a running job reported to the UI; Percent and item counts come from the producer
/// unchanged.
/// </summary>
internal sealed record UpscaleProgress(
    string Status,
    string Stage,
    double Percent,
    int CompletedItems,
    int TotalItems,
    string CurrentItem,
    string Message);
