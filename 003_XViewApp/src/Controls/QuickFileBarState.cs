using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using XView.App.Input;
using XView.App.Settings;

namespace XView.App.Controls;

/// <summary>
///     슬롯 단추 줄이 이 순간 그려 낼 상태 한 벌.
/// </summary>
public sealed class QuickFileBarState : ObservableObject
{
    /// <summary>
    /// An empty property name tells listeners that every property changed. This makes x:Bind
    /// re-read Slot1 to Slot4 and HasAnySlot in one event.
    /// </summary>
    private static readonly PropertyChangedEventArgs AllProperties
        = new(string.Empty);

    /// <summary>
    ///     슬롯 번호와 열쇠판 명령을 잇는 표. 0번 칸이 슬롯 1이다.
    /// </summary>
    private static readonly InputCommand[] SlotCommands =
        [InputCommand.FileToSlot1, InputCommand.FileToSlot2, InputCommand.FileToSlot3, InputCommand.FileToSlot4];

    /// <summary>
    /// Starts as four empty, default-named slots so the bindings never read a missing slot before
    /// Apply runs.
    /// </summary>
    private FilingSlotView[] _slots = Build(null);

    public FilingSlotView Slot1 => _slots[0];

    public FilingSlotView Slot2 => _slots[1];

    public FilingSlotView Slot3 => _slots[2];

    public FilingSlotView Slot4 => _slots[3];

    /// <summary>
    ///     넷 중 하나라도 넣을 곳이 정해져 있는가.
    /// </summary>
    public bool HasAnySlot
    {
        get
        {
            for (var i = 0; i < _slots.Length; i++)
            {
                if (_slots[i].IsConfigured)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    ///     슬롯 설정이 바뀌었을 때 다시 만든다.
    /// </summary>
    /// <param name="filing">최종 설정. <c>null</c>이면 모든 슬롯이 빈다.</param>
    public void Apply(FilingPreferences? filing)
    {
        // The whole array is replaced rather than mutated, so each FilingSlotView stays fixed once
        // built. The single change event is what makes the bar notice the new array.
        _slots = Build(filing);
        // 모두 바뀐다. 글씨, 쓸 수 있는지, Tip, 접근성 이름까지 넷.
        OnPropertyChanged(AllProperties);
    }

    /// <summary>
    ///     이름도 폴더도 없는 슬롯에 붙이는 이름.
    /// </summary>
    /// <param name="slotNumber">1부터.</param>
    public static string DefaultLabel(int slotNumber)
    {
        return string.Create(CultureInfo.CurrentCulture, $"슬롯 {slotNumber}");
    }

    /// <summary>
    ///     슬롯 단추에 보일 이름의 규칙. 설정된 이름, 폴더 이름, 기본 이름 순으로 고른다.
    /// </summary>
    /// <param name="label">설정된 이름.</param>
    /// <param name="folder">설정 경로.</param>
    /// <param name="slotNumber">1부터.</param>
    public static string ButtonLabel(string? label, string? folder, int slotNumber)
    {
        if (!string.IsNullOrWhiteSpace(label))
            return label.Trim();

        if (!string.IsNullOrWhiteSpace(folder))
        {
            // 끝에 경로 구분자가 붙어 있어도 폴더 이름이 나온다.
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder.Trim()));
            // A bare root such as "C:\" has no folder name, so it falls through to the default
            // label.
            if (!string.IsNullOrEmpty(name))
                return name;
        }

        return DefaultLabel(slotNumber);
    }

    /// <summary>
    ///     슬롯 넷을 만든다.
    /// </summary>
    /// <param name="filing">최종 설정.</param>
    private static FilingSlotView[] Build(FilingPreferences? filing)
    {
        // If fewer than four slots are stored, the rest become empty. Slots beyond the fourth are
        // ignored.
        IReadOnlyList<FilingSlot> slots = filing?.Slots ?? [];

        var result = new FilingSlotView[4];
        for (var i = 0; i < result.Length; i++)
        {
            var slot = i < slots.Count ? slots[i] : null;
            var folder = slot?.Folder ?? string.Empty;
            var label = ButtonLabel(slot?.Label, folder, i + 1);
            // Index i of SlotCommands belongs to slot i + 1, so that table must hold exactly four
            // entries in order.
            var shortcut = KeyMap.Describe(SlotCommands[i]);
            // Only a non-blank folder enables a slot. A label without a folder still shows, but
            // its button stays disabled.
            var hasFolder = !string.IsNullOrWhiteSpace(folder);
            result[i] = new FilingSlotView(i + 1, label, folder, shortcut, hasFolder);
        }

        return result;
    }
}
