/*
 * Holds editable copies of the filing settings for a dialog, with list indexes standing in for
 * enum values. The constructor turns the stored PendingSettings and FilingPreferences into indexes
 * and builds four slot drafts. ToPending and ToPreferences map the edits back onto copies of the
 * given records made with "with", leaving their other members unchanged. Setters raise change
 * notifications through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using XView.App.Input;
using XView.App.Settings;
using XView.Core.Filing;

namespace XView.App.Dialogs;

public sealed class FilingSettingsDraft : ObservableObject
{
    /// <summary>
    /// Each label array lines up index for index with the value array after it, so a chosen label
    /// index reads back the matching value; both must keep the same order and length.
    /// </summary>
    private static readonly string[] CollisionLabelList =
        ["번호를 붙여 옮김 (권장)", "옮기지 않고 건너뜀", "옮기지 않고 물어봄"];
    private static readonly CollisionPolicy[] CollisionValues =
        [CollisionPolicy.AutoSuffix, CollisionPolicy.Skip, CollisionPolicy.Report];
    private static readonly string[] VerificationLabelList = ["내용까지 확인 (권장, SHA-256)", "길이만 확인 (빠름)"];
    private static readonly FilingVerification[] VerificationValues =
        [FilingVerification.Content, FilingVerification.Length];
    private static readonly string[] DeleteModeLabelList =
        ["휴지통으로 보냄 (묻지 않음)", "휴지통으로 보냄 (확인 후, 권장)", "⚠ 완전히 지움 — 되돌릴 수 없음"];
    private static readonly BookDeleteMode[] DeleteModeValues =
        [BookDeleteMode.RecycleSilently, BookDeleteMode.RecycleAfterConfirm, BookDeleteMode.DeletePermanently];
    /// <summary>
    /// One command per slot supplies the slot's key description; its four entries match the four
    /// slot drafts.
    /// </summary>
    private static readonly InputCommand[] SlotCommands =
        [InputCommand.FileToSlot1, InputCommand.FileToSlot2, InputCommand.FileToSlot3, InputCommand.FileToSlot4];
    private readonly FilingSlotDraft[] _slots;
    private int _collisionIndex;
    private int _verificationIndex;
    private int _deleteModeIndex;
    private double _undoDepth;
    private bool _autoAdvance;

    public FilingSettingsDraft(PendingSettings pending, FilingPreferences filing)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(filing);
        var configured = filing.Slots ?? [];
        // There are always four slots: a missing configured entry becomes a slot draft built from
        // null.
        _slots = new FilingSlotDraft[4];
        for (var index = 0; index < _slots.Length; index++)
        {
            _slots[index] = new FilingSlotDraft(index + 1, index < configured.Count ? configured[index] : null,
                KeyMap.Describe(SlotCommands[index]));
        }
        // A stored value missing from the value array gives IndexOf -1, which Math.Max turns into
        // the first option.
        _collisionIndex = Math.Max(0, Array.IndexOf(CollisionValues, pending.Collision));
        _verificationIndex = Math.Max(0, Array.IndexOf(VerificationValues, pending.Verification));
        _deleteModeIndex = Math.Max(0, Array.IndexOf(DeleteModeValues, filing.DeleteMode));
        _undoDepth = pending.UndoDepth;
        _autoAdvance = pending.AutoAdvanceAfterFiling;
    }

    public IReadOnlyList<FilingSlotDraft> Slots => _slots;
    public static IReadOnlyList<string> CollisionLabels => CollisionLabelList;
    public static IReadOnlyList<string> VerificationLabels => VerificationLabelList;

    public static IReadOnlyList<string> DeleteModeLabels => DeleteModeLabelList;

    public int DeleteModeIndex { get => _deleteModeIndex; set => SetProperty(ref _deleteModeIndex, value); }
    public int CollisionIndex { get => _collisionIndex; set => SetProperty(ref _collisionIndex, value); }
    public int VerificationIndex { get => _verificationIndex; set => SetProperty(ref _verificationIndex, value); }
    /// <summary>
    /// NaN is ignored and keeps the previous depth; no range check happens here, as the minimum and
    /// maximum are only exposed for the input.
    /// </summary>
    public double UndoDepth { get => _undoDepth; set { if (!double.IsNaN(value)) { SetProperty(ref _undoDepth, value); } } }
    public static double UndoDepthMinimum => 1;
    public static double UndoDepthMaximum => 64;
    public bool AutoAdvance { get => _autoAdvance; set => SetProperty(ref _autoAdvance, value); }

    public PendingSettings ToPending(PendingSettings source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return source with
        {
            Collision = CollisionValues[_collisionIndex],
            Verification = VerificationValues[_verificationIndex],
            UndoDepth = (int)Math.Round(_undoDepth),
            AutoAdvanceAfterFiling = _autoAdvance
        };
    }

    public FilingPreferences ToPreferences(FilingPreferences source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var existing = source.Slots ?? [];
        var slots = new List<FilingSlot>(_slots.Length);
        for (var index = 0; index < _slots.Length; index++)
        {
            // Each slot draft builds from the stored slot at its position, if any; the saved list
            // holds exactly four entries, so stored slots past the fourth are dropped.
            slots.Add(_slots[index].ToSlot(index < existing.Count ? existing[index] : null));
        }
        return source with { Slots = slots, DeleteMode = DeleteModeValues[_deleteModeIndex] };
    }
}
