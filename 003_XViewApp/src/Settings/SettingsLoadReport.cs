using System;

namespace XView.App.Settings;

/// <summary>설정 파일을 읽어 정규화한 결과.</summary>
public sealed record SettingsLoadReport(
    AppSettings Settings,
    SettingsLoadStatus Status,
    int FileSchemaVersion,
    string? BackupPath,
    Exception? Error)
{
    /// <summary>사용자에게 보일 한 줄.</summary>
    /// <remarks>조용한 기본값 초기화는 없다는 원칙을 지킨다.</remarks>
    public string? Message => Status switch
    {
        SettingsLoadStatus.Recovered when BackupPath is not null
            => $"설정 파일을 읽지 못해 기본값으로 시작합니다. 원본은 {BackupPath} 에 두었습니다.",
        SettingsLoadStatus.Recovered => "설정 파일을 읽지 못해 기본값으로 시작합니다.",
        SettingsLoadStatus.RestoredFromBackup => "설정 파일을 읽지 못해 마지막으로 정상이던 사본으로 되돌렸습니다.",
        _ => null
    };
}
