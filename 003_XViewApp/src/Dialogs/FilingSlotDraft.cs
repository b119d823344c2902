/*
 * Holds an editable copy of one numbered filing slot's folder and label for a dialog, with change
 * notifications from ObservableObject for bindings. The constructor copies the given slot, or uses
 * blanks when it is null. ToSlot writes the edits back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using XView.App.Settings;
using XView.App.Controls;

namespace XView.App.Dialogs;

public sealed class FilingSlotDraft : ObservableObject
{
    public FilingSlotDraft(int number, FilingSlot? slot, string shortcut)
    {
        Number = number;
        Shortcut = shortcut ?? string.Empty;
        _label = slot?.Label ?? string.Empty;
        _folder = slot?.Folder ?? string.Empty;
    }

    public int Number { get; }

    public string Shortcut { get; }

    public string LabelHeader => $"{Number}번 이름 ({Shortcut})";

    public string LabelPlaceholder => QuickFileBarState.ButtonLabel(string.Empty, _folder, Number);

    public static int MaxLabelLength => 12;

    private string _label;

    public string Label
    {
        get => _label;
        set => SetProperty(ref _label, value ?? string.Empty);
    }

    private string _folder;

    public string Folder
    {
        get => _folder;
        set
        {
            // Only a real change clears Notice and re-raises LabelPlaceholder, because the
            // placeholder is computed from the folder.
            if (SetProperty(ref _folder, value ?? string.Empty))
            {
                Notice = string.Empty;
                OnPropertyChanged(nameof(LabelPlaceholder));
            }
        }
    }

    private string _notice = string.Empty;

    public string Notice
    {
        get => _notice;
        set => SetProperty(ref _notice, value ?? string.Empty);
    }

    /// <summary>
    /// The with expression keeps the source's other members and replaces only Folder and Label; a
    /// null source starts from a new FilingSlot.
    /// </summary>
    public FilingSlot ToSlot(FilingSlot? source) =>
        (source ?? new FilingSlot()) with { Folder = _folder, Label = _label };
}
