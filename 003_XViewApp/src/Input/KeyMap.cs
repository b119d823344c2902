using System.Collections.Frozen;
using Windows.System;

namespace XView.App.Input;

/// <summary>
/// The keyboard table. Every key the window answers is a row here, so the shortcut help, the menu
/// accelerator text, the settings page and the key handler all read the same table and cannot
/// disagree.
/// </summary>
public static class KeyMap
{
    private const KeyModifiers None = KeyModifiers.None;
    private const KeyModifiers Ctrl = KeyModifiers.Control;
    private const KeyModifiers Shift = KeyModifiers.Shift;
    private const KeyModifiers CtrlShift = KeyModifiers.Control | KeyModifiers.Shift;
    private const KeyModifiers CtrlAlt = KeyModifiers.Control | KeyModifiers.Alt;

    /// <summary>Separates the gestures of one command when all of them are described.</summary>
    private const string GestureSeparator = ", ";

    /// <summary>
    /// Rows in catalog order; within a command the first row is its primary gesture. Page
    /// navigation keeps Ctrl+PageUp/PageDown, so previous/next file live on the bracket keys.
    /// F11 queues a recompress, as the recompress notice says; full screen, which keeps its title-bar
    /// and toolbar buttons, takes F8, a key no text names. F12, F (fit) and R (reading direction) are
    /// the keys the upscale dialog and the empty window's hint name.
    /// </summary>
    private static readonly KeyBinding[] Table =
    [
        new(new(VirtualKey.Right, None), InputCommand.NextPage),
        new(new(VirtualKey.PageDown, None), InputCommand.NextPage),
        new(new(VirtualKey.Space, None), InputCommand.NextPage),
        new(new(VirtualKey.PageDown, Ctrl), InputCommand.NextPage),
        new(new(VirtualKey.Left, None), InputCommand.PreviousPage),
        new(new(VirtualKey.PageUp, None), InputCommand.PreviousPage),
        new(new(VirtualKey.Back, None), InputCommand.PreviousPage),
        new(new(VirtualKey.PageUp, Ctrl), InputCommand.PreviousPage),
        new(new(VirtualKey.Right, Shift), InputCommand.JumpForward),
        new(new(VirtualKey.PageDown, Shift), InputCommand.JumpForward),
        new(new(VirtualKey.Left, Shift), InputCommand.JumpBackward),
        new(new(VirtualKey.PageUp, Shift), InputCommand.JumpBackward),
        new(new(VirtualKey.Home, None), InputCommand.FirstPage),
        new(new(VirtualKey.End, None), InputCommand.LastPage),
        new(new(VirtualKey.Up, None), InputCommand.ScrollUp),
        new(new(VirtualKey.Down, None), InputCommand.ScrollDown),

        new(new(VirtualKey.O, Ctrl), InputCommand.OpenFile),
        new(new(OemKeys.CloseBracket, None), InputCommand.NextFile),
        new(new(OemKeys.Period, None), InputCommand.NextFile),
        new(new(OemKeys.OpenBracket, None), InputCommand.PreviousFile),
        new(new(OemKeys.Comma, None), InputCommand.PreviousFile),
        new(new(VirtualKey.W, Ctrl), InputCommand.CloseFile),
        new(new(VirtualKey.M, Ctrl), InputCommand.FileCurrentBook),
        new(new(VirtualKey.Delete, None), InputCommand.DeleteCurrentBook),
        new(new(VirtualKey.C, Ctrl), InputCommand.CopyCurrentImage),
        new(new(VirtualKey.U, Ctrl), InputCommand.ShowUpscale),
        // F12 first: the upscale dialog tells the reader each F12 press queues the saved run.
        new(new(VirtualKey.F12, None), InputCommand.RunUpscale),
        new(new(VirtualKey.U, CtrlShift), InputCommand.RunUpscale),
        new(new(VirtualKey.F11, None), InputCommand.QueueRecompress),
        new(new(VirtualKey.T, Ctrl), InputCommand.QueueTranslate),
        new(new(VirtualKey.Z, Ctrl), InputCommand.UndoFiling),

        new(new(VirtualKey.Number1, None), InputCommand.ViewSingle),
        new(new(VirtualKey.Number2, None), InputCommand.ViewSpread),
        new(new(VirtualKey.Number3, None), InputCommand.ViewSpreadRightToLeft),
        new(new(VirtualKey.Number4, None), InputCommand.ViewContinuous),
        new(new(VirtualKey.R, None), InputCommand.ToggleReadingDirection),
        new(new(OemKeys.Backslash, None), InputCommand.ToggleReadingDirection),

        new(new(VirtualKey.Number0, Ctrl), InputCommand.FitWindow),
        new(new(VirtualKey.Multiply, None), InputCommand.FitWindow),
        new(new(VirtualKey.W, None), InputCommand.FitWidth),
        new(new(VirtualKey.H, None), InputCommand.FitHeight),
        new(new(VirtualKey.Number0, None), InputCommand.OriginalSize),
        new(new(VirtualKey.Divide, None), InputCommand.OriginalSize),
        new(new(VirtualKey.F, None), InputCommand.CycleFit),
        new(new(OemKeys.Grave, None), InputCommand.CycleFit),
        new(new(OemKeys.Plus, None), InputCommand.ZoomIn),
        new(new(OemKeys.Plus, Shift), InputCommand.ZoomIn),
        new(new(VirtualKey.Add, None), InputCommand.ZoomIn),
        new(new(OemKeys.Minus, None), InputCommand.ZoomOut),
        new(new(VirtualKey.Subtract, None), InputCommand.ZoomOut),

        new(new(OemKeys.CloseBracket, Ctrl), InputCommand.RotateClockwise),
        new(new(OemKeys.OpenBracket, Ctrl), InputCommand.RotateCounterClockwise),
        new(new(VirtualKey.R, Ctrl), InputCommand.RotateHalfTurn),
        new(new(VirtualKey.R, CtrlShift), InputCommand.ResetRotation),
        new(new(VirtualKey.R, CtrlAlt), InputCommand.RotateMonitorClockwise),

        new(new(VirtualKey.B, Shift), InputCommand.BrightnessDown),
        new(new(VirtualKey.B, None), InputCommand.BrightnessUp),

        new(new(VirtualKey.F8, None), InputCommand.ToggleFullscreen),
        new(new(VirtualKey.F8, Shift), InputCommand.CycleWindowMode),
        new(new(VirtualKey.Escape, None), InputCommand.Escape),
        new(new(VirtualKey.T, CtrlShift), InputCommand.ToggleAlwaysOnTop),
        new(new(VirtualKey.K, Ctrl), InputCommand.ShowScreenMirroring),
        new(new(VirtualKey.L, None), InputCommand.ToggleFolderList),
        new(new(VirtualKey.F1, None), InputCommand.ShowShortcutHelp),
        new(new(VirtualKey.F1, Shift), InputCommand.ShowShortcutHelp),
    ];

    /// <summary>
    /// Built after Table, which static initialization order requires; ToFrozenDictionary throws on
    /// a gesture listed twice, so a clash fails at type load instead of shadowing a row.
    /// </summary>
    private static readonly FrozenDictionary<KeyGesture, InputCommand> ByGesture =
        Table.ToFrozenDictionary(binding => binding.Gesture, binding => binding.Command);

    public static IReadOnlyList<KeyBinding> Bindings => Table;

    /// <summary>The command a gesture runs; false when the gesture is not in the table.</summary>
    public static bool TryResolve(KeyGesture gesture, out InputCommand command) =>
        ByGesture.TryGetValue(gesture, out command);

    /// <summary>Every gesture of the command, primary first; empty when it has none.</summary>
    public static string Describe(InputCommand command)
    {
        var text = new System.Text.StringBuilder();
        for (int i = 0; i < Table.Length; i++)
        {
            if (Table[i].Command != command)
                continue;
            if (text.Length > 0)
                text.Append(GestureSeparator);
            text.Append(GestureText.Describe(Table[i].Gesture));
        }
        return text.ToString();
    }

    /// <summary>The primary gesture of the command; false when it has no key.</summary>
    public static bool TryDescribe(InputCommand command, out string gesture)
    {
        for (int i = 0; i < Table.Length; i++)
        {
            if (Table[i].Command == command)
            {
                gesture = GestureText.Describe(Table[i].Gesture);
                return true;
            }
        }
        gesture = string.Empty;
        return false;
    }
}
