using Windows.System;

namespace XView.App.Input;

/// <summary>
/// Named OEM virtual-key values. Windows.System.VirtualKey has no members for the
/// OEM punctuation keys, so they are enumerated by their Win32 value here; the
/// bridging framework converts them as ordinary numeric key codes.
/// </summary>
internal static class OemKeys
{
    /// <summary>
    /// Plus is the "=/+" key: the unshifted key is reported, so a Shift check decides between the
    /// two.
    /// </summary>
    public const VirtualKey Plus = (VirtualKey)0xBB;
    public const VirtualKey Minus = (VirtualKey)0xBD;
    public const VirtualKey OpenBracket = (VirtualKey)0xDB;
    public const VirtualKey CloseBracket = (VirtualKey)0xDD;
    public const VirtualKey Backslash = (VirtualKey)0xDC;
    /// <summary>
    /// Grave is the key left of 1 on US layouts. These codes follow key position and vary by
    /// layout.
    /// </summary>
    public const VirtualKey Grave = (VirtualKey)0xC0;
    public const VirtualKey Comma = (VirtualKey)0xBC;
    public const VirtualKey Period = (VirtualKey)0xBE;
}
