namespace XView.App.Menu;

/// <summary>
/// Shell surface the menu layout invokes. The concrete implementation lives in
/// MainWindow; the menu and its view model only see this interface, so the layout
/// can be exercised in tests without a window.
/// </summary>
public interface IShellCommands
{
    // File
    void CloseBook();
    void FileCurrentBook();
    void CopyBookFolderPath();
    void CopyBookFileName();
    void CopyBookFullPath();

    // Tools
    void CopyCurrentImage();

    /// <summary>
    /// Describes whatever GPS the current image offers, or says plainly that it
    /// offers none. Three things come back: where the EXIF placed the shot and
    /// any heading it carried; where the book file itself says it was taken when
    /// it carries no GPS of its own — an archive entry, the folder holding a
    /// subbook, or a virtual page — drawn so a subbook does not read as where the
    /// picture was taken; and honest emptiness.
    /// </summary>
    string? DescribeCoordinateLine(out bool isAnswer);

    /// <summary>
    /// Puts the location the line above shows on the clipboard. Only offers when
    /// <see cref="DescribeCoordinateLine"/> said <c>isAnswer</c>.
    /// </summary>
    void CopyGeoCoordinate();

    /// <summary>Opens the coordinates in the chosen map service.</summary>
    void OpenGeoInMap(GeoMapService service);
    /// <summary>
    /// Takes a path from the recent-files list.
    /// </summary>
    void OpenRecent(string path);
    void ClearRecentFiles();
    void ExitApplication();

    // View
    void ShowGoToPage();

    // Tools (further items)
    void ShowSettings();
    void ShowImageQuality();
    void ShowUpscale();
    void UpscaleCurrentPage();

    /// <summary>
    /// Whether the current page can be asked to leave its book. True only for a
    /// folder page backed by a real file in a ZIP-family archive — folders, RAR,
    /// virtual pages and PDF pages are all false, because the decision describes
    /// what will actually happen rather than what is merely plausible.
    /// </summary>
    bool CanRemoveCurrentPage { get; }

    /// <summary>
    /// Asks for the current page and, on a yes, rewrites the book without it
    /// (keeping the original next to the result) and reloads around the image
    /// that follows. The only path by which a page can leave a book.
    /// </summary>
    void RemoveCurrentPage();
    /// <summary>
    /// Upscale result members. HasUpscaleComparison gates apply, save-as and cancel.
    /// </summary>
    void RunUpscale();
    void ToggleUpscaleComparison();
    void ApplyUpscaleResult();
    void SaveUpscaleResultAs();
    void CancelUpscaleComparison();
    /// <summary>
    /// Menus read this to enable comparison-dependent items.
    /// </summary>
    bool HasUpscaleComparison { get; }

    // Help
    void ShowShortcutHelp();
    void ShowChangeLog();
    void SaveDiagnosticLogs();
    void ShowFeedback();
    void ShowAbout();

    // Batch
    void RecompressRaster();
    void QueueRecompress();
    void QueueTranslate();
    void ClearRasterCache();

    // Window
    void ShowScreenMirroring();
    void ToggleFolderList();
    void ToggleToolBar();
    void ToggleStatusBar();
}
