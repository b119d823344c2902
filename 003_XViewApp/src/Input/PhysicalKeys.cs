using System.Runtime.InteropServices;

namespace XView.App.Input;

/// <summary>
/// Whether a key is down right now, asked of the system rather than of the event queue, so a
/// release that happened while the window had no focus is still seen.
/// </summary>
internal static partial class PhysicalKeys
{
    private const int VK_CONTROL = 0x11;
    private const int VK_ESCAPE = 0x1B;

    public static bool IsControlDown => IsDown(VK_CONTROL);

    public static bool IsEscapeDown => IsDown(VK_ESCAPE);

    /// <summary>The high bit of GetAsyncKeyState is the current up/down state.</summary>
    internal static bool IsDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    [LibraryImport("user32.dll")]
    private static partial short GetAsyncKeyState(int vKey);
}
