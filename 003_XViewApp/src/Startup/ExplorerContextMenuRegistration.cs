using System.Security;
using Microsoft.Win32;

namespace XView.App.Startup;

/// <summary>
/// 탐색기의 "XView로 열기" 메뉴. 사용자 단위(HKCU) 항목이라 관리자 권한이 필요 없고, 실행 파일이
/// 옮겨지면 다음 실행이 경로를 고쳐 쓴다.
/// </summary>
internal static class ExplorerContextMenuRegistration
{
    private const string MenuText = "XView로 열기";

    private static readonly string[] ShellKeys =
    [
        @"Software\Classes\*\shell\XView",
        @"Software\Classes\Directory\shell\XView"
    ];

    internal static void EnsureRegistered()
    {
        string? executable = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable))
        {
            return;
        }

        string command = $"\"{executable}\" \"%1\"";
        try
        {
            foreach (string shellKey in ShellKeys)
            {
                using RegistryKey menu = Registry.CurrentUser.CreateSubKey(shellKey);
                // Written only when different, so a normal launch leaves the registry untouched.
                SetIfDifferent(menu, null, MenuText);
                SetIfDifferent(menu, "Icon", executable);
                using RegistryKey commandKey = menu.CreateSubKey("command");
                SetIfDifferent(commandKey, null, command);
            }
        }
        catch (Exception error) when (error is UnauthorizedAccessException or SecurityException or IOException)
        {
            // A locked-down profile simply has no menu entry; the viewer itself is unaffected.
        }
    }

    private static void SetIfDifferent(RegistryKey key, string? name, string value)
    {
        if (!string.Equals(key.GetValue(name) as string, value, StringComparison.Ordinal))
        {
            key.SetValue(name, value);
        }
    }
}
