namespace XView.App.Settings;

/// <summary>설정 파일 위치.</summary>
public static class SettingsPaths
{
    /// <summary>설정 폴더 — 로컬 앱 데이터 아래의 이 앱 전용 폴더.</summary>
    public static string DefaultFolder { get; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData,
            System.Environment.SpecialFolderOption.DoNotVerify),
        FolderName);

    /// <summary>지금 버전의 설정 파일 경로.</summary>
    public static string DefaultFilePath { get; } = System.IO.Path.Combine(DefaultFolder, FileName);

    /// <summary>설정 폴더 이름.</summary>
    public const string FolderName = "xview";

    /// <summary>설정 파일 이름.</summary>
    public const string FileName = "settings.json";
}
