using System.Globalization;
using Microsoft.UI.Xaml;

namespace XView.App.Overlays;

/// <summary>
/// One line of the 이동 (go to folder) dialog's "폴더 위치" list — a 1-based ordinal
/// paired with a folder's full name.
/// </summary>
/// <param name="Ordinal">The 1-based position, rendered with the current culture.</param>
/// <param name="FullName">The folder's name as shown in the row and read by the AutomationName.</param>
/// <param name="IsDuplicate">True when the row is marked as a duplicate.</param>
public sealed record FolderPositionRow(string Ordinal, string FullName, bool IsDuplicate)
{
    /// <summary>Builds a row, rendering the ordinal with the current culture.</summary>
    public static FolderPositionRow From(string name, int ordinal, bool isDuplicate = false)
    {
        // A null name is rejected here rather than surfacing later as an empty automation name or
        // a blank row.
        ArgumentNullException.ThrowIfNull(name);
        // The ordinal is fixed as text once, so a later culture change does not re-render rows
        // already built.
        return new FolderPositionRow(
            ordinal.ToString(CultureInfo.CurrentCulture), name, isDuplicate);
    }

    /// <summary>Visible only on a duplicate row.</summary>
    public Visibility DuplicateVisibility => IsDuplicate ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Automation name: the ordinal plus the folder's full name.</summary>
    public string AutomationName => $"{Ordinal}. {FullName}";
}
