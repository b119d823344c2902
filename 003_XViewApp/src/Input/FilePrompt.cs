/*
 * Shows the system open-file picker limited to six archive extensions and returns the chosen
 * file's path, or null when the user cancels.
 */
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace XView.App.Input;

public static class FilePrompt
{
    // System picker for a single comic book archive.
    public static async Task<string?> PickBookAsync(nint windowHandle)
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.ComputerFolder,
            ViewMode = PickerViewMode.List,
        };
        // The picker needs the owner window handle set before it is shown, or a desktop app cannot
        // display it.
        InitializeWithWindow.Initialize(picker, windowHandle);
        picker.FileTypeFilter.Add(".cbz");
        picker.FileTypeFilter.Add(".zip");
        picker.FileTypeFilter.Add(".cbr");
        picker.FileTypeFilter.Add(".rar");
        picker.FileTypeFilter.Add(".cb7");
        picker.FileTypeFilter.Add(".7z");

        var file = await picker.PickSingleFileAsync();
        return file?.Path;
    }
}
