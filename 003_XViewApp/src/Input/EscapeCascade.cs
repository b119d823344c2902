namespace XView.App.Input;

public static class EscapeCascade
{
    // Which single step Esc should take right now: open layers close first,
    // then full screen is left, and only then may the window be minimized.
    public static EscapeStep Resolve(
        bool isShortcutHelpOpen,
        bool isImageQualityPanelOpen,
        bool isDropComparisonOpen,
        bool isFullScreen,
        bool minimizesWindow)
    {
        // Checked strictly top to bottom, so each press peels off one layer. With help and full
        // screen both active, the first press closes help and the second leaves full screen.
        if (isShortcutHelpOpen) return EscapeStep.CloseShortcutHelp;
        if (isImageQualityPanelOpen) return EscapeStep.CloseImageQualityPanel;
        if (isDropComparisonOpen) return EscapeStep.CloseDropComparison;
        if (isFullScreen) return EscapeStep.ExitFullScreen;
        // The option may be off — Esc then does nothing rather than do what the
        // user switched off.
        return minimizesWindow
            ? EscapeStep.MinimizeWindow
            : EscapeStep.None;
    }
}
