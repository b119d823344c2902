using System.Text;
using XView.App.Input;

namespace XView.App.Overlays;

/// <summary>
/// Shortcut help catalog. Entries come from <c>InputCommandCatalog</c> and
/// map through <c>KeyMap</c>, so key changes are reflected automatically.
/// Wheel-derived gestures are not catalog entries; they go through
/// <c>MouseGestureProbe</c> and arrive in a separate section.
/// </summary>
public sealed record ShortcutRow(string Label, string Gesture, string Alternates)
{
    public Microsoft.UI.Xaml.Visibility AlternatesVisibility =>
        Alternates.Length == 0
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;

    public string AutomationName => Alternates.Length == 0
        ? $"{Label}, {Gesture}"
        : $"{Label}, {Gesture}, {Alternates}";
}

public sealed record ShortcutSection(string Heading, IReadOnlyList<ShortcutRow> Rows);

public static class ShortcutSheet
{
    // Alternates ride along on the primary row as secondary text; separating
    // them with a glyph keeps them legible inside one AutomationName string.
    private const string AlternateSeparator = "  ·  ";

    private const string MouseHeading = "마우스";

    public static IReadOnlyList<ShortcutSection> Sections(WheelTarget target)
    {
        // Sections appear in the order their group is first met in the catalog, not in enum order;
        // groupOrder and rowsByGroup stay index-aligned.
        var groupOrder = new List<InputCommandGroup>(8);
        var rowsByGroup = new List<List<ShortcutRow>>(8);
        IReadOnlyList<InputCommandInfo> catalog = InputCommandCatalog.All;
        for (int i = 0; i < catalog.Count; i++)
        {
            var info = catalog[i];
            // Commands with no key binding get no row, and a group with no described commands gets
            // no section.
            if (!KeyMap.TryDescribe(info.Command, out string gesture))
                continue;
            int index = groupOrder.IndexOf(info.Group);
            if (index < 0)
            {
                groupOrder.Add(info.Group);
                rowsByGroup.Add(new List<ShortcutRow>());
                index = groupOrder.Count - 1;
            }
            // The row gesture comes from KeyMap.TryDescribe while alternates skip the first
            // binding; the two must agree on which binding is primary.
            rowsByGroup[index].Add(new ShortcutRow(info.Label, gesture, Alternates(info.Command)));
        }

        var sections = new List<ShortcutSection>(groupOrder.Count + 1);
        for (int i = 0; i < groupOrder.Count; i++)
            sections.Add(new ShortcutSection(Heading(groupOrder[i]), rowsByGroup[i]));

        // The mouse section always comes last and is omitted when the probe returns no rows for
        // this target.
        var mouseRows = MouseGestureProbe.Rows(target);
        if (mouseRows.Count > 0)
            sections.Add(new ShortcutSection(MouseHeading, mouseRows));
        return sections;
    }

    /// <summary>
    /// Returns an empty string when the command has at most one binding, which collapses the
    /// alternates line in ShortcutRow.
    /// </summary>
    private static string Alternates(InputCommand command)
    {
        var sb = new StringBuilder(32);
        bool skippedPrimary = false;
        IReadOnlyList<KeyBinding> bindings = KeyMap.Bindings;
        for (int i = 0; i < bindings.Count; i++)
        {
            if (bindings[i].Command != command)
                continue;
            // First occurrence is the row gesture; the rest are alternates.
            if (!skippedPrimary)
            {
                skippedPrimary = true;
                continue;
            }
            if (sb.Length > 0)
                sb.Append(AlternateSeparator);
            sb.Append(GestureText.Describe(bindings[i].Gesture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Groups without a heading fall back to the enum name, so a new group still gets a section.
    /// </summary>
    private static string Heading(InputCommandGroup group) => group switch
    {
        InputCommandGroup.Navigation => "페이지 이동",
        InputCommandGroup.File => "파일",
        InputCommandGroup.ViewMode => "보기 방식",
        InputCommandGroup.Zoom => "맞춤과 배율",
        InputCommandGroup.Rotation => "회전",
        InputCommandGroup.Image => "화질",
        InputCommandGroup.Window => "창",
        _ => group.ToString()
    };
}
