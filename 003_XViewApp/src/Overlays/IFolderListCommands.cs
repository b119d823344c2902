/*
 * Interface only: whatever implements it receives the folder-book list's open, layout, filter,
 * sort, hide and reorder requests.
 */
namespace XView.App.Overlays;

using XView.Core.Library;

/// <summary>Library commands the folder-book list invokes on the shell.</summary>
public interface IFolderListCommands
{
    void OpenBook(string path);
    void SetFolderListPinned(bool pinned);
    void SetFolderListWidth(double width);
    void SetFolderListDock(bool right);
    void SetFolderListOpacity(double opacity);
    void SetFolderListFilter(string expression);
    void SortFolderList(BookListSortKey key, bool descending);
    /// <summary>
    /// Hides by a name, while OpenBook takes a path.
    /// </summary>
    void HideFromFolderList(string name);
    void RestoreFolderList();
    void FindDuplicates();
    void ReorderFolderList(int fromIndex, int toIndex);
}
