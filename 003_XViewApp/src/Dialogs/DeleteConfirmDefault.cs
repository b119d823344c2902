using XView.Core.Filing;

namespace XView.App.Dialogs;

/// <summary>
/// Where the delete confirmation's Enter rests by default.
/// </summary>
internal static class DeleteConfirmDefault
{
    /// <summary>
    /// Enter confirms — unless the mode is <see cref="BookDeleteMode.DeletePermanently"/>, or the
    /// Recycle Bin is unreachable.
    /// </summary>
    internal static bool EnterConfirms(BookDeleteMode mode, bool canRecycle = true) =>
        canRecycle && mode != BookDeleteMode.DeletePermanently;
}
