namespace XView.App.Input;

/// <summary>
/// Modifier keys as a managed flags enum, so key combinations are testable without
/// WinRT or a window. The bridging framework converts Windows.System.VirtualKeyModifiers
/// into this type.
/// </summary>
[Flags]
public enum KeyModifiers
{
    None = 0,
    /// <summary>
    /// Bit flags, so combinations OR together; Control | Shift is 3.
    /// </summary>
    Control = 1 << 0,
    Shift = 1 << 1,
    Alt = 1 << 2,
    Windows = 1 << 3
}
