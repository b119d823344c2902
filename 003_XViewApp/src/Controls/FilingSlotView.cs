/*
 * Describes one numbered filing slot and builds its accessibility name and tooltip, whose text
 * differs by whether a folder is configured.
 */
using System.Globalization;

namespace XView.App.Controls;

public sealed record FilingSlotView(
    int Number,
    string Label,
    string Folder,
    string Shortcut,
    bool IsConfigured) {
    public string AutomationName => IsConfigured
        ? string.Create(CultureInfo.CurrentCulture, $"{Label} 폴더로 정리 ({Shortcut})")
        : string.Create(CultureInfo.CurrentCulture, $"{Label} — 폴더가 지정되지 않음 ({Shortcut})");

    /// <summary>
    /// A configured slot adds its folder on a second line; an unconfigured slot reuses
    /// AutomationName.
    /// </summary>
    public string Tip => IsConfigured
        ? string.Create(CultureInfo.CurrentCulture, $"{Label} 폴더로 정리 ({Shortcut})\n{Folder}")
        : AutomationName;
}
