namespace XView.App.Input;

/// <summary>
/// A user intention, named independently of the key or mouse gesture that produced it.
/// This is the single source of truth for command identifiers across the whole app:
/// bindings store these values, the shortcut help and menu bar build their rows from
/// these values, and a rebind resolves by exact name rather than position in a list.
/// </summary>
public enum InputCommand
{
    /// <summary>
    /// None means no command. Bindings resolve by name, so members can be added anywhere without
    /// shifting stored values.
    /// </summary>
    None,

    // --- Navigation -------------------------------------------------- Render
    NextPage, PreviousPage,
    JumpForward, JumpBackward,
    FirstPage, LastPage,
    ScrollUp, ScrollDown,

    // --- File --------------------------------------------- Shell (modal pickers)
    OpenFile,
    NextFile, PreviousFile,
    CloseFile,
    FileCurrentBook,
    /// <summary>
    /// Each slot number routes to IFilingSlotCommands.FileToSlot.
    /// </summary>
    FileToSlot1, FileToSlot2, FileToSlot3, FileToSlot4,
    DeleteCurrentBook,

    // --- Image ------------------------------------------------------- Shell
    CopyCurrentImage,
    ShowUpscale, RunUpscale,
    QueueRecompress,

    // --- View mode --------------------------------------------------- Render
    ViewSingle, ViewSpread, ViewSpreadRightToLeft, ViewContinuous,
    ToggleReadingDirection,
    FitWindow, FitWidth, FitHeight, OriginalSize, CycleFit,

    // --- Zoom -------------------------------------------------------- Render
    ZoomIn, ZoomOut,

    // --- Rotation ---------------------------------------------------- Render
    RotateClockwise, RotateCounterClockwise, RotateHalfTurn, ResetRotation,
    /// <summary>
    /// Listed under rotation but grouped apart from the page rotations.
    /// </summary>
    RotateMonitorClockwise,

    // --- Brightness -------------------------------------------------- Render
    BrightnessDown, BrightnessUp,

    // --- Window ------------------------------------------------------ Shell
    ToggleFullscreen,
    CycleWindowMode,
    Escape,
    ToggleAlwaysOnTop,
    ToggleFolderList,
    ShowShortcutHelp,
    UndoFiling,
    ShowScreenMirroring,

    // --- Translate --------------------------------------------------- Shell
    QueueTranslate
}
