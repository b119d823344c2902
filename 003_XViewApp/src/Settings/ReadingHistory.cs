namespace XView.App.Settings;

public sealed record ReadingHistory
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
