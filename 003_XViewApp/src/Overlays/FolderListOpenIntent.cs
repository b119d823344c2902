namespace XView.App.Overlays;

/// <summary>Whether a row selection opens the chosen book: only a single selection made
/// without Shift or Control opens it; modified or multiple selections only select.</summary>
internal static class FolderListOpenIntent
{
    /// <summary>
    /// A count of zero or two or more never opens, even with no modifiers held.
    /// </summary>
    public static bool ShouldOpen(XView.App.Input.KeyModifiers modifiers, int selectedCount) =>
        selectedCount == 1
        && !modifiers.HasFlag(XView.App.Input.KeyModifiers.Shift)
        && !modifiers.HasFlag(XView.App.Input.KeyModifiers.Control);
}
