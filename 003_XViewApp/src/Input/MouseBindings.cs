using Microsoft.UI.Input;

namespace XView.App.Input;

/// <summary>
/// What the wheel and the mouse buttons do. Like <see cref="KeyMap"/>, one table read by both the
/// pointer handlers and the shortcut help, so the help always shows what the mouse really does.
/// </summary>
public static class MouseBindings
{
    /// <summary>
    /// A wheel turn toward the screen (positive notches) goes back or up. Without a modifier the
    /// target decides: a huge image scrolls within the page, a page book turns pages. Shift swaps
    /// the two, and Ctrl zooms.
    /// </summary>
    public static bool TryResolveWheel(float notches, KeyModifiers modifiers, WheelTarget target, out InputCommand command)
    {
        command = InputCommand.None;
        if (notches == 0f || !float.IsFinite(notches))
            return false;

        bool up = notches > 0f;
        switch (modifiers)
        {
            case KeyModifiers.Control:
                command = up ? InputCommand.ZoomIn : InputCommand.ZoomOut;
                return true;
            case KeyModifiers.None:
                command = Wheel(up, scrolls: target == WheelTarget.HugeImage);
                return true;
            case KeyModifiers.Shift:
                command = Wheel(up, scrolls: target != WheelTarget.HugeImage);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Double-click toggles full screen, the middle button puts the fit back, and the side buttons
    /// turn pages — with Ctrl, files.
    /// </summary>
    public static bool TryResolveButton(MouseButton button, KeyModifiers modifiers, bool isDoubleClick, out InputCommand command)
    {
        command = (button, modifiers, isDoubleClick) switch
        {
            (MouseButton.Left, KeyModifiers.None, true) => InputCommand.ToggleFullscreen,
            (MouseButton.Middle, KeyModifiers.None, false) => InputCommand.FitWindow,
            (MouseButton.Back, KeyModifiers.None, false) => InputCommand.PreviousPage,
            (MouseButton.Back, KeyModifiers.Control, false) => InputCommand.PreviousFile,
            (MouseButton.Forward, KeyModifiers.None, false) => InputCommand.NextPage,
            (MouseButton.Forward, KeyModifiers.Control, false) => InputCommand.NextFile,
            _ => InputCommand.None,
        };
        return command != InputCommand.None;
    }

    /// <summary>
    /// A press as the pointer reports it. The left and right buttons are never commands here: the
    /// left one pans and the right one opens the context menu.
    /// </summary>
    public static bool TryResolvePressedButton(PointerUpdateKind kind, KeyModifiers modifiers, out InputCommand command)
    {
        MouseButton button = kind switch
        {
            PointerUpdateKind.MiddleButtonPressed => MouseButton.Middle,
            PointerUpdateKind.XButton1Pressed => MouseButton.Back,
            PointerUpdateKind.XButton2Pressed => MouseButton.Forward,
            _ => MouseButton.None,
        };
        command = InputCommand.None;
        return button != MouseButton.None && TryResolveButton(button, modifiers, isDoubleClick: false, out command);
    }

    private static InputCommand Wheel(bool up, bool scrolls) => scrolls
        ? (up ? InputCommand.ScrollUp : InputCommand.ScrollDown)
        : (up ? InputCommand.PreviousPage : InputCommand.NextPage);
}
