using System.Globalization;

namespace XView.App.Settings;

/// <summary>
/// 읽지 못한 설정 파일을 지우지 않고 옆으로 비켜 둔다. 사용자가 고치거나 보고에 붙일 수 있도록.
/// </summary>
public static class CorruptFileQuarantine
{
    /// <summary>
    /// Renames the file to "settings.corrupt-{stamp}.json" and returns the new path, or null when
    /// it could not be moved (then the next save simply overwrites it).
    /// </summary>
    public static string? MoveAside(string path)
    {
        try
        {
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string target = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
                $"{Path.GetFileNameWithoutExtension(path)}.corrupt-{stamp}{Path.GetExtension(path)}");
            File.Move(path, target, overwrite: true);
            return target;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
