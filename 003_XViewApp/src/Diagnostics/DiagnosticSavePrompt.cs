/*
 * Shows a save picker owned by the given window, suggesting a timestamped .zip name in Downloads,
 * and returns the chosen file, or null if the user cancels.
 */
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace XView.App.Diagnostics;

/// <summary>
/// Asks the user where to save the diagnostic bundle.
/// </summary>
internal static class DiagnosticSavePrompt
{
    internal static async Task<StorageFile?> PickAsync(nint windowHandle)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.Downloads,
            SuggestedFileName = $"xview-logs-{DateTime.Now:yyyyMMdd-HHmmss}",
        };
        picker.FileTypeChoices.Add("ZIP 압축 파일", new List<string> { ".zip" });

        // In a desktop app, the picker must be tied to an owner window before it is shown.
        InitializeWithWindow.Initialize(picker, windowHandle);
        return await picker.PickSaveFileAsync();
    }
}
