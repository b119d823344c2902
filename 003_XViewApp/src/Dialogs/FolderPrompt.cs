/*
 * Shows the system folder picker owned by the given window and returns the chosen path, or null
 * when nothing is picked.
 */
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace XView.App.Dialogs;

public static class FolderPrompt
{
    public static async Task<string?> PickFolderAsync(nint windowHandle)
    {
        FolderPicker picker = new()
        {
            SuggestedStartLocation = PickerLocationId.ComputerFolder,
            ViewMode = PickerViewMode.List
        };
        // A desktop app must attach the picker to an owner window handle before showing it.
        InitializeWithWindow.Initialize(picker, windowHandle);
        picker.FileTypeFilter.Add("*");

        var folder = await picker.PickSingleFolderAsync();
        return folder?.Path;
    }
}
