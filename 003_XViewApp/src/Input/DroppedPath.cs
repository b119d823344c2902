using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace XView.App.Input;

public static class DroppedPath
{
    // First item with a real path, in drop order. Null when nothing dropped
    // was a file — image bytes, text, a web link.
    public static async Task<string?> ExtractAsync(DataPackageView view)
    {
        // A drop that offers no storage items at all ends here, so the package is never asked for
        // items it cannot supply.
        ArgumentNullException.ThrowIfNull(view);
        if (!view.Contains(StandardDataFormats.StorageItems)) return null;

        var items = await view.GetStorageItemsAsync();
        // Items without a file-system path (an empty or blank Path) are passed over, so a later
        // real file in the same drop still wins.
        for (var i = 0; i < items.Count; i++)
        {
            var path = items[i].Path;
            if (!string.IsNullOrWhiteSpace(path)) return path;
        }
        return null;
    }
}
