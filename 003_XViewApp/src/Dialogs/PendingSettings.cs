/*
 * A mutable snapshot of the settings dialog's edited values, with defaults for a new snapshot.
 */
using XView.Core.Filing;

namespace XView.App.Dialogs;

/// <summary>설정 창의 편집 중인 스냅샷.</summary>
public sealed record PendingSettings
{
    /// <summary>자동으로 정하는 픽셀 한도.</summary>
    public const int AutomaticPixelBudget = 0;

    public bool ShrinkOversizedOnly { get; set; }
    /// <summary>
    /// A value of AutomaticPixelBudget (zero) means the pixel limit is chosen automatically.
    /// </summary>
    public int PixelBudgetMegabytes { get; set; }
    public bool RestoreWindowPlacement { get; set; } = true;
    public int RecentFilesLimit { get; set; } = 32;
    public string DestinationFolder { get; set; } = string.Empty;
    public CollisionPolicy Collision { get; set; }
    public FilingVerification Verification { get; set; }
    public int UndoDepth { get; set; } = 1;
    public bool AutoAdvanceAfterFiling { get; set; } = true;
}
