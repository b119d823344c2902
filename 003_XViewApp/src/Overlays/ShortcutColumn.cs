/*
 * Holds the shortcut sections placed in one column, in their input order.
 */
namespace XView.App.Overlays;

public sealed record ShortcutColumn(IReadOnlyList<ShortcutSection> Sections);
