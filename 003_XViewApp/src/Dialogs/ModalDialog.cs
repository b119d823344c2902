using Microsoft.UI.Xaml.Controls;
using XView.App.Input;

namespace XView.App.Dialogs;

/// <summary>
/// ContentDialog 래퍼 — 공통 <see cref="ModalGate"/>를 통해 다이얼로그를 표시합니다.
/// </summary>
internal static class ModalDialog
{
    /// <summary>
    /// Routes every dialog through ModalGate so that only one is shown at a time.
    /// </summary>
    internal static Task<ContentDialogResult> ShowModalAsync(this ContentDialog dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        return ModalGate.RunAsync(async () => await dialog.ShowAsync());
    }
}
