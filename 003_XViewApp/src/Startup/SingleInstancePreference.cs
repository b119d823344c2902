using System.Text.Json;
using XView.App.Settings;

namespace XView.App.Startup;

/// <summary>
/// 두 번째 실행이 경로를 넘기고 끝낼지(<see cref="AppSettings.ReuseRunningInstance"/>). 창도
/// 설정 저장소도 만들기 전에 읽으므로 설정 파일의 한 칸만 가볍게 본다.
/// </summary>
internal static class SingleInstancePreference
{
    private const string PropertyName = "reuseRunningInstance";

    internal static bool IsEnabled() => IsEnabled(SettingsPaths.DefaultFilePath);

    internal static bool IsEnabled(string settingsPath)
    {
        try
        {
            using FileStream stream = File.OpenRead(settingsPath);
            using JsonDocument document = JsonDocument.Parse(stream);
            // A missing, damaged or non-boolean value means the default, which is on.
            return document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty(PropertyName, out JsonElement value)
                || value.ValueKind != JsonValueKind.False;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return true;
        }
    }
}
