using System.Runtime.InteropServices;

namespace XView.Native;

/// <summary>
/// Foreground rights between two processes: the launch that hands its paths over allows any
/// process to take the foreground, then the running instance raises its window.
/// </summary>
public static partial class ForegroundWindow
{
    public const uint ASFW_ANY = uint.MaxValue;

    [LibraryImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool Allow(uint processId);

    [LibraryImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool Set(nint window);
}
