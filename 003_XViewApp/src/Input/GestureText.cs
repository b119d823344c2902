using Windows.System;

namespace XView.App.Input;

public static class GestureText
{
    // Human-readable form of a binding, e.g. "Ctrl+Shift+→", "Num +", "Backspace".
    public static string Describe(KeyGesture gesture)
    {
        // `VirtualKey.ToString` returns the enum member name, which for a numpad
        // key is the .NET name `Add`, or e.g. `NumberPad0`. Shown raw, that is the
        // one place an English token leaks into a Korean panel.
        var key = KeyName(gesture.Key);
        if (gesture.Modifiers == KeyModifiers.None) return key;

        var builder = new System.Text.StringBuilder(capacity: key.Length + 16);
        // Modifiers are always written in the order Ctrl, Alt, Shift, Win, whatever order the
        // flags were set in.
        if (gesture.Modifiers.HasFlag(KeyModifiers.Control)) builder.Append("Ctrl+");
        if (gesture.Modifiers.HasFlag(KeyModifiers.Alt)) builder.Append("Alt+");
        if (gesture.Modifiers.HasFlag(KeyModifiers.Shift)) builder.Append("Shift+");
        if (gesture.Modifiers.HasFlag(KeyModifiers.Windows)) builder.Append("Win+");
        builder.Append(key);
        return builder.ToString();
    }

    public static string KeyName(VirtualKey key)
    {
        return key switch
        {
            VirtualKey.Left => "←",
            VirtualKey.Right => "→",
            VirtualKey.Up => "↑",
            VirtualKey.Down => "↓",
            VirtualKey.PageUp => "PageUp",
            VirtualKey.PageDown => "PageDown",
            VirtualKey.Space => "Space",
            VirtualKey.Back => "Backspace",
            VirtualKey.Enter => "Enter",
            VirtualKey.Escape => "Esc",
            VirtualKey.Home => "Home",
            VirtualKey.End => "End",
            VirtualKey.Tab => "Tab",
            VirtualKey.Delete => "Delete",
            VirtualKey.Add => "Num +",
            VirtualKey.Subtract => "Num -",
            VirtualKey.Multiply => "Num *",
            VirtualKey.Divide => "Num /",
            OemKeys.Grave => "`",
            OemKeys.OpenBracket => "[",
            OemKeys.Backslash => "\\",
            OemKeys.CloseBracket => "]",
            OemKeys.Comma => ",",
            OemKeys.Plus => "+",
            OemKeys.Minus => "-",
            OemKeys.Period => ".",
            _ => FallbackName(key)
        };
    }

    // Digits, numpad digits and letters get a label of their own; anything else
    // keeps its enum member name.
    private static string FallbackName(VirtualKey key)
    {
        // Relies on Number0–Number9 being contiguous enum values. Number7 gives '0' + 7, which is
        // "7".
        if (key >= VirtualKey.Number0 && key <= VirtualKey.Number9)
        {
            return ((char)('0' + (key - VirtualKey.Number0))).ToString();
        }
        // NumberPad3 gives "Num 3", matching the "Num +" style of the numpad operators above.
        if (key >= VirtualKey.NumberPad0 && key <= VirtualKey.NumberPad9)
        {
            return $"Num {(char)('0' + (key - VirtualKey.NumberPad0))}";
        }
        // A–Z are contiguous too, so VirtualKey.C gives 'A' + 2, which is "C".
        if (key >= VirtualKey.A && key <= VirtualKey.Z)
        {
            return ((char)('A' + (key - VirtualKey.A))).ToString();
        }
        // Any key not covered above shows its raw enum member name.
        return key.ToString();
    }
}
