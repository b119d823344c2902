using Microsoft.UI.Input;
using Windows.System;
using Windows.UI.Core;

namespace XView.App.Input;

/// <summary>
/// The modifier keys as the current thread's input sees them, folded into <see cref="KeyModifiers"/>.
/// </summary>
public static class ModifierState
{
    public static KeyModifiers Current()
    {
        var modifiers = KeyModifiers.None;
        if (IsDown(VirtualKey.Control)) modifiers |= KeyModifiers.Control;
        if (IsDown(VirtualKey.Shift)) modifiers |= KeyModifiers.Shift;
        if (IsDown(VirtualKey.Menu)) modifiers |= KeyModifiers.Alt;
        if (IsDown(VirtualKey.LeftWindows) || IsDown(VirtualKey.RightWindows)) modifiers |= KeyModifiers.Windows;
        return modifiers;
    }

    private static bool IsDown(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);
}
