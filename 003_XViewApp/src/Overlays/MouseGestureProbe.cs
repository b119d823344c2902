/*
 * Builds the mouse rows of a shortcut list for one wheel target by probing the mouse bindings with
 * a fixed set of gestures. Rows tries six wheel cases (up and down, each with no modifier, Control
 * or Shift) and then six button cases, in that order. Each probe resolves to a command through
 * MouseBindings and then to a label through InputCommandCatalog. A gesture is dropped if either
 * lookup fails, so the result holds at most twelve rows, in probe order, each pairing a command
 * label with its gesture text.
 */
using XView.App.Input;

namespace XView.App.Overlays;

public static class MouseGestureProbe
{
    /// <summary>
    /// Wheel probes pass a single notch, positive for up and negative for down.
    /// </summary>
    private const float WheelUp = 1f;
    private const float WheelDown = -1f;

    public static IReadOnlyList<ShortcutRow> Rows(WheelTarget target)
    {
        // The capacity matches the twelve probes; fewer rows come back when bindings or catalog
        // entries are missing.
        List<ShortcutRow> rows = new(12);
        AddWheel(rows, "휠 ↑", WheelUp, KeyModifiers.None, target);
        AddWheel(rows, "휠 ↓", WheelDown, KeyModifiers.None, target);
        AddWheel(rows, "Ctrl+휠 ↑", WheelUp, KeyModifiers.Control, target);
        AddWheel(rows, "Ctrl+휠 ↓", WheelDown, KeyModifiers.Control, target);
        AddWheel(rows, "Shift+휠 ↑", WheelUp, KeyModifiers.Shift, target);
        AddWheel(rows, "Shift+휠 ↓", WheelDown, KeyModifiers.Shift, target);
        // Only the left button is probed as a double click; every other button is probed as a
        // single press.
        AddButton(rows, "두 번 누르기", MouseButton.Left, KeyModifiers.None, isDoubleClick: true);
        AddButton(rows, "가운데 버튼", MouseButton.Middle, KeyModifiers.None, isDoubleClick: false);
        AddButton(rows, "옆면 뒤로", MouseButton.Back, KeyModifiers.None, isDoubleClick: false);
        AddButton(rows, "Ctrl+옆면 뒤로", MouseButton.Back, KeyModifiers.Control, isDoubleClick: false);
        AddButton(rows, "옆면 앞으로", MouseButton.Forward, KeyModifiers.None, isDoubleClick: false);
        AddButton(rows, "Ctrl+옆면 앞으로", MouseButton.Forward, KeyModifiers.Control, isDoubleClick: false);
        return rows;
    }

    private static void AddWheel(
        List<ShortcutRow> rows,
        string gesture,
        float notches,
        KeyModifiers modifiers,
        WheelTarget target)
    {
        if (MouseBindings.TryResolveWheel(notches, modifiers, target, out InputCommand command))
        {
            Add(rows, gesture, command);
        }
    }

    private static void AddButton(
        List<ShortcutRow> rows,
        string gesture,
        MouseButton button,
        KeyModifiers modifiers,
        bool isDoubleClick)
    {
        if (MouseBindings.TryResolveButton(button, modifiers, isDoubleClick, out InputCommand command))
        {
            Add(rows, gesture, command);
        }
    }

    private static void Add(List<ShortcutRow> rows, string gesture, InputCommand command)
    {
        if (InputCommandCatalog.TryGet(command, out InputCommandInfo info))
        {
            // The third row field is always left empty for mouse gestures.
            rows.Add(new ShortcutRow(info.Label, gesture, string.Empty));
        }
    }
}
