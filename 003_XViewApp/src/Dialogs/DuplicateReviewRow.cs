/*
 * Builds one row of a duplicate-review list, made only through Keeper or Removable. A removal
 * candidate starts selected and a keeper starts unselected. The Visibility properties show the
 * group label only when it is non-empty, and show the keep or remove marker by role.
 */
using Microsoft.UI.Xaml;

namespace XView.App.Dialogs;

public sealed class DuplicateReviewRow
{
    private DuplicateReviewRow(string groupLabel, string fileName, string keepLabel, bool isKeeper, string automationName)
    {
        GroupLabel = groupLabel; FileName = fileName; KeepLabel = keepLabel; IsKeeper = isKeeper; AutomationName = automationName;
        IsSelected = !isKeeper;
    }

    public string GroupLabel { get; }
    public string FileName { get; }
    public string KeepLabel { get; }
    public bool IsKeeper { get; }
    public string AutomationName { get; }
    public bool IsSelected { get; set; }
    public Visibility GroupLabelVisibility => GroupLabel.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RemoveVisibility => IsKeeper ? Visibility.Collapsed : Visibility.Visible;
    public Visibility KeepVisibility => IsKeeper ? Visibility.Visible : Visibility.Collapsed;

    public static DuplicateReviewRow Keeper(string groupLabel, string fileName, bool isOpenBook)
    {
        // An open book gets a longer keep label, and the same text begins the row's automation
        // name.
        var keepLabel = isOpenBook ? "유지 (지금 열려 있는 책)" : "유지";
        return new DuplicateReviewRow(groupLabel, fileName, keepLabel, true, $"{keepLabel}, {fileName}");
    }

    public static DuplicateReviewRow Removable(string groupLabel, string fileName)
        => new(groupLabel, fileName, string.Empty, false, $"지움 후보, {fileName}");
}
