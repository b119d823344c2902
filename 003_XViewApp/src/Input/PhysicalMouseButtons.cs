using System.Runtime.InteropServices;

namespace XView.App.Input;

/// <summary>
/// The primary mouse button's real state. GetAsyncKeyState reports the physical buttons, so with
/// the buttons swapped in the system settings the primary one is the right button.
/// </summary>
internal static partial class PhysicalMouseButtons
{
    private const int VK_LBUTTON = 0x01;
    private const int VK_RBUTTON = 0x02;
    private const int SM_SWAPBUTTON = 23;

    public static bool IsPrimaryDown =>
        PhysicalKeys.IsDown(GetSystemMetrics(SM_SWAPBUTTON) != 0 ? VK_RBUTTON : VK_LBUTTON);

    [LibraryImport("user32.dll")]
    private static partial int GetSystemMetrics(int index);
}
