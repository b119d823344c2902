namespace XView.App.Composition;

// A drop batch opens its first valid path immediately and queues only when more than one path is
// present. Keeping this distinction pure lets the viewer rely on it.
internal readonly record struct OpenBatchPlan(string? First, bool NeedsQueue)
{
    internal static OpenBatchPlan From(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Only the first entry is checked; a blank first path yields no open even when later paths
        // are valid, and a single path needs no queue.
        return paths.Count == 0 || string.IsNullOrWhiteSpace(paths[0])
            ? new OpenBatchPlan(null, false)
            : new OpenBatchPlan(paths[0], paths.Count > 1);
    }
}
