using XView.Abstractions;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App.Controls;

/// <summary>
/// The shell command surface the reader-facing buttons in the chrome need,
/// mirroring the menu commands and keyboard bindings without going through a
/// focused element. Kept behind an interface so the bindings view model stays
/// unit-testable.
/// </summary>
public interface IViewerCommands
{
    /// <summary>
    /// Each member mirrors a menu command or key binding, so a chrome button and its shortcut end
    /// in the same shell action.
    /// </summary>
    void OpenFile();
    void OpenPreviousFile();
    void OpenNextFile();
    void ToggleFolderList();
    void GoToFirstPage();
    void GoToPreviousPage();
    void GoToNextPage();
    void GoToLastPage();
    /// <summary>
    /// Takes a page number rather than an index; whether it is one-based is up to the
    /// implementation.
    /// </summary>
    void GoToPage(int pageNumber);
    void SetViewMode(ViewModeKind mode, ReadingDirection direction);
    void SetFitMode(FitMode fit);
    void ZoomIn();
    void ZoomOut();
    void RotateClockwise();
    void RotateCounterClockwise();
    void RotateHalfTurn();
    void ToggleFullScreen();
    void ToggleAlwaysOnTop();
}
