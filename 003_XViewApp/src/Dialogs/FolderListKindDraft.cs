/*
 * Wraps one folder-list kind as a checkbox row. It starts checked only if the current extensions
 * contain all of the kind's extensions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using XView.Core.Library;

namespace XView.App.Dialogs;

public sealed class FolderListKindDraft : ObservableObject
{
    public FolderListKindDraft(FolderListKind kind, FolderListExtensions current)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(current);
        Kind = kind;
        _isChecked = current.ContainsAll(kind);
        // One extension shows as ".ext". Several show as the label with each extension in
        // parentheses, e.g. "Label (.a .b)".
        Content = kind.Extensions.Count == 1
            ? "." + kind.Extensions[0]
            : kind.Label + " ("
              + string.Join(" ", kind.Extensions.Select(e => "." + e)) + ")";
    }

    public FolderListKind Kind { get; }

    public string Content { get; }

    private bool _isChecked;

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }
}
