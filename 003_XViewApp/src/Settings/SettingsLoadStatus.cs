namespace XView.App.Settings;

/// <summary>How the settings file was obtained at load time.</summary>
public enum SettingsLoadStatus
{
    /// <summary>
    /// Reports how settings were obtained: read, missing, repaired or taken from backup.
    /// </summary>
    Loaded,
    NotFound,
    Recovered,
    RestoredFromBackup
}
