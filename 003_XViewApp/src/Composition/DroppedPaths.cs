using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace XView.App.Composition;

// Extracts the local filesystem paths from a drag-drop payload's IStorageItem collection.
// Separated from the viewer shell so the file-browsing drop logic stays independently testable
// and the shell stays a thin caller.
internal static class DroppedPaths
{
    // Returns the path of every storage item that has one; items without a filesystem path
    // are skipped, never fabricated.
    // Throws ArgumentNullException on a null view — a null payload is a caller defect, not a
    // user gesture.
    internal static async Task<IReadOnlyList<string>> ExtractAsync(DataPackageView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // A payload without storage items, such as plain text, yields an empty list instead of an
        // error.
        if (!view.Contains(StandardDataFormats.StorageItems))
        {
            return Array.Empty<string>();
        }

        IReadOnlyList<IStorageItem> items = await view.GetStorageItemsAsync();
        var paths = new List<string>(items.Count);
        for (int i = 0; i < items.Count; i++)
        {
            string path = items[i].Path;
            // Items with no filesystem path, such as virtual or remote items, report an empty path
            // and are dropped; order of the rest is kept.
            if (!string.IsNullOrWhiteSpace(path))
            {
                paths.Add(path);
            }
        }

        return paths;
    }
}
