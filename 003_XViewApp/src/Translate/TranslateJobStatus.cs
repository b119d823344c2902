/*
 * Turns a job-status JSON element from the server into a record. The "status" string becomes a
 * state, and "progress.done" and "progress.total" become a percentage. A missing or wrongly typed
 * field reads as an empty string or zero instead of throwing.
 */
namespace XView.App.Translate;

internal sealed record TranslateJobStatus(TranslateJobState State, string RawStatus, int Done, int Total, string Error)
{
    /// <summary>
    /// Example: Done 3 and Total 8 give 37.5. Total 0 gives 0, and a Done above Total is capped at
    /// 100.
    /// </summary>
    internal double Percent => Total > 0 ? Math.Clamp(Done * 100d / Total, 0d, 100d) : 0d;

    internal static TranslateJobStatus Parse(System.Text.Json.JsonElement root)
    {
        var raw = ReadString(root, "status");
        var error = ReadString(root, "error");
        var done = 0;
        var total = 0;
        if (root.ValueKind == System.Text.Json.JsonValueKind.Object
            && root.TryGetProperty("progress", out var progress)
            && progress.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            done = ReadInt(progress, "done");
            total = ReadInt(progress, "total");
        }
        return new TranslateJobStatus(StateOf(raw), raw, done, total, error);
    }

    internal static TranslateJobState StateOf(string raw)
    {
        // Trims and ignores case, so " done " maps to Done. Both spellings of cancelled are
        // accepted, and null or any other text becomes Unknown.
        return raw?.Trim().ToUpperInvariant() switch
        {
            "QUEUED" => TranslateJobState.Queued,
            "RUNNING" => TranslateJobState.Running,
            "DONE" => TranslateJobState.Done,
            "ERROR" => TranslateJobState.Error,
            "CANCELLED" or "CANCELED" => TranslateJobState.Cancelled,
            _ => TranslateJobState.Unknown,
        };
    }

    private static string ReadString(System.Text.Json.JsonElement element, string name)
    {
        return element.ValueKind == System.Text.Json.JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;
    }

    private static int ReadInt(System.Text.Json.JsonElement element, string name)
    {
        // Negative numbers, fractions and values beyond Int32 all read as 0. There is no object
        // check here because Parse only calls this after confirming progress is an object.
        return element.TryGetProperty(name, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.Number
            && value.TryGetInt32(out var number)
            && number >= 0
            ? number : 0;
    }
}
