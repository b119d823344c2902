/*
 * Turns keyboard input into window actions and sends view commands to the render loop. OnKeyDown
 * filters each key in a fixed order. It lets dialogs and text boxes keep their keys, lets Enter
 * and Delete answer an upscale decision, and looks the gesture up in the key table. It then swaps
 * arrow direction for the reading direction, drops repeats, paces page turns, lets an open drop
 * comparison filter commands and tries upscale comparison navigation before calling Execute.
 * Execute runs shell actions directly and passes render commands to PostMapped, which builds a
 * centred InputContext and posts one or two RenderCommands to _loop. ApplyEscape runs one step of
 * the Escape cascade per press.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using SkiaSharp;
using WinRT.Interop;
using XView.App.Compare;
using XView.App.Controls;
using XView.App.Dialogs;
using XView.App.Diagnostics;
using XView.App.Display;
using XView.App.Input;
using XView.App.Rendering;
using XView.App.Upscale;
using XView.App.ViewModels;
using XView.Core.Geo;
using XView.Core.Raster;
using XView.Native;
using XView.Render;

namespace XView.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// The resolver picks one step from the current open state, so a single Escape press closes at
    /// most one thing; a step with no case here does nothing.
    /// </summary>
    private void ApplyEscape()
    {
        switch (Input.EscapeCascade.Resolve(
            HelpOverlay.IsOpen, QualityPanel.IsOpen, IsDropComparisonOpen, Chrome.IsFullScreen, _settings.View.MinimizeOnEscape))
        {
            case Input.EscapeStep.CloseShortcutHelp:
                HelpOverlay.Close();
                break;
            case Input.EscapeStep.CloseImageQualityPanel:
                QualityPanel.Close();
                break;
            case Input.EscapeStep.CloseDropComparison:
                CloseDropComparison();
                break;
            case Input.EscapeStep.ExitFullScreen:
                Chrome.ExitFullScreen();
                break;
            case Input.EscapeStep.MinimizeWindow:
                Chrome.Minimize();
                // After minimizing, the hold watch starts. It gets delegates that read the live
                // Escape key state and the minimized state, and a delegate that closes the window.
                EscapeHold.Begin();
                break;
        }
    }

    /// <summary>
    /// The watch is created on first use and cached in _escapeHold. Its delegates read key and
    /// window state each time they run, not when the watch is built.
    /// </summary>
    private Input.EscapeHoldWatch EscapeHold => _escapeHold ??= new Input.EscapeHoldWatch(
        isKeyStillDown: () => Input.PhysicalKeys.IsEscapeDown,
        isWindowStillMinimized: () => Chrome.IsMinimized,
        quit: Chrome.CloseWindow);

    /// <summary>
    /// The window's key handler: a tunnelling PreviewKeyDown on Root, so it sees each key before
    /// any focused control. A dialog or a text box keeps its keys; an open comparison answers Enter
    /// and Delete itself; everything else goes through the key table.
    /// </summary>
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Returning without setting Handled leaves the key to the dialog or text box that owns it.
        if (Input.ModalGate.IsOpen || IsTextInputFocused())
        {
            return;
        }

        Input.KeyModifiers modifiers = Input.ModifierState.Current();
        // WasKeyDown is true for auto-repeat events, which several later filters reject.
        bool repeat = e.KeyStatus.WasKeyDown;
        // Enter and Delete count only on a fresh press with no modifiers. Each Try call runs only
        // for its own key and returns false when there is nothing to act on, so the key then falls
        // through to the key table.
        if (!repeat && modifiers == Input.KeyModifiers.None
            && (e.Key == Windows.System.VirtualKey.Enter && TryInvokePreferredUpscaleDecision()
                || e.Key == Windows.System.VirtualKey.Delete && TryBeginDeleteSelectedUpscaleResult()))
        {
            e.Handled = true;
            return;
        }

        // An unmapped key stays unhandled and keeps routing to the focused control.
        if (!Input.KeyMap.TryResolve(new Input.KeyGesture(e.Key, modifiers), out Input.InputCommand action))
        {
            return;
        }

        // The help sheet swallows every other key itself; only closing it gets through.
        if (HelpOverlay.IsOpen && action is not (Input.InputCommand.Escape or Input.InputCommand.ShowShortcutHelp))
        {
            return;
        }

        // Handled is set before the remaining filters, so a mapped key that is dropped below
        // (repeat, pacing, comparison) is still kept from the focused control.
        e.Handled = true;
        // The arrow keys follow the reading direction: in a right-to-left book the left arrow
        // turns forward.
        if (e.Key is Windows.System.VirtualKey.Left or Windows.System.VirtualKey.Right
            && action is Input.InputCommand.NextPage or Input.InputCommand.PreviousPage)
        {
            // StepForKey returns a signed step. For example, in a right-to-left book the Left
            // arrow gives a positive step, so PreviousPage from the table becomes NextPage.
            action = BookNavigator.StepForKey(e.Key == Windows.System.VirtualKey.Right, _direction) > 0
                ? Input.InputCommand.NextPage
                : Input.InputCommand.PreviousPage;
        }

        // This check runs after the arrow swap, so it judges the command that will actually run.
        if (repeat && !Input.InputCommandCatalog.RepeatsWhenHeld(action))
        {
            return;
        }

        // A held page key waits for each page to show before it steps again.
        if (IsPageStep(action) && !_repeat.TryAccept(repeat))
        {
            return;
        }

        // While a drop comparison is open, only the commands DropComparisonInput allows get past
        // this point.
        if (IsDropComparisonOpen && !DropComparisonInput.Allows(action))
        {
            return;
        }

        // The tag records where the move came from, for example "key:NextPage". If the comparison
        // does not move, the key falls through to Execute.
        if (UpscaleNavigationIntent.TryResolve(action, out bool forward)
            && TryMoveUpscaleComparison(forward, $"key:{action}"))
        {
            return;
        }

        Execute(action);
    }

    /// <summary>Commands that turn pages; scrolling within a page is not paced.</summary>
    private static bool IsPageStep(Input.InputCommand action) => action is Input.InputCommand.NextPage
        or Input.InputCommand.PreviousPage or Input.InputCommand.JumpForward or Input.InputCommand.JumpBackward;

    /// <summary>
    /// True only when one of these text-entry controls has focus; if there is no content or
    /// XamlRoot yet, the answer is false.
    /// </summary>
    private bool IsTextInputFocused() =>
        Content?.XamlRoot is { } root
        && FocusManager.GetFocusedElement(root) is Microsoft.UI.Xaml.Controls.TextBox
            or Microsoft.UI.Xaml.Controls.PasswordBox
            or Microsoft.UI.Xaml.Controls.RichEditBox
            or Microsoft.UI.Xaml.Controls.AutoSuggestBox;

    /// <summary>
    /// Runs one command from the key table or a mouse button. Render commands go to the render
    /// loop; the rest are the same shell actions the menus and the toolbar call.
    /// </summary>
    private void Execute(Input.InputCommand action)
    {
        // Shell actions return here. Anything else reaches Execute's render check, and a command
        // that is neither a shell action nor a render command does nothing.
        switch (action)
        {
            // Closing also forgets the book's path, which the render loop alone cannot do.
            case Input.InputCommand.CloseFile: CloseBook(); return;
            case Input.InputCommand.OpenFile: OpenFile(); return;
            case Input.InputCommand.NextFile: OpenNextFile(); return;
            case Input.InputCommand.PreviousFile: OpenPreviousFile(); return;
            case Input.InputCommand.FileCurrentBook: FileCurrentBook(); return;
            case Input.InputCommand.DeleteCurrentBook: BeginDeleteCurrentBook(); return;
            case Input.InputCommand.UndoFiling: BeginUndoFiling(); return;
            case Input.InputCommand.CopyCurrentImage: CopyCurrentImage(); return;
            case Input.InputCommand.ShowUpscale: BeginShowUpscale(); return;
            case Input.InputCommand.RunUpscale: BeginRunSavedUpscale(); return;
            case Input.InputCommand.QueueRecompress: BeginQueueRecompress(); return;
            case Input.InputCommand.QueueTranslate: BeginQueueTranslate(); return;
            case Input.InputCommand.BrightnessDown: AdjustBrightness(-1); return;
            case Input.InputCommand.BrightnessUp: AdjustBrightness(+1); return;
            case Input.InputCommand.ToggleFullscreen: ToggleFullScreen(); return;
            case Input.InputCommand.CycleWindowMode: Chrome.CycleWindowMode(); return;
            case Input.InputCommand.Escape: ApplyEscape(); return;
            case Input.InputCommand.ToggleAlwaysOnTop: ToggleAlwaysOnTop(); return;
            case Input.InputCommand.RotateMonitorClockwise: RotateCurrentMonitorClockwise(); return;
            case Input.InputCommand.ShowScreenMirroring: BeginShowScreenMirroring(); return;
            case Input.InputCommand.ToggleFolderList: ToggleFolderList(); return;
            case Input.InputCommand.ShowShortcutHelp: ShowShortcutHelp(); return;
        }

        if (Input.InputCommandCatalog.GoesToRender(action))
        {
            PostMapped(action);
        }
    }

    private void PostMapped(Input.InputCommand action)
    {
        // Keyboard and button commands anchor at the centre of the swap panel with an amount of 1.
        // For an 800 by 600 panel the anchor is (400, 300), so keyboard zoom stays centred on the
        // view.
        Input.InputContext context = new(
            _direction, (float)SwapPanel.ActualWidth * 0.5f, (float)SwapPanel.ActualHeight * 0.5f, 1f);
        PostMapped(action, context);
    }

    private void PostMapped(Input.InputCommand action, in Input.InputContext context)
    {
        // The loop is read once into a local, so the null check and both posts use the same
        // instance.
        Rendering.RenderLoop loop = _loop;
        if (loop is null)
        {
            return;
        }

        // Zoom, fit and rotate commands ask for the zoom notice before they are mapped.
        if (action is Input.InputCommand.ZoomIn or Input.InputCommand.ZoomOut or Input.InputCommand.FitWindow
            or Input.InputCommand.FitWidth or Input.InputCommand.FitHeight or Input.InputCommand.CycleFit
            or Input.InputCommand.OriginalSize or Input.InputCommand.RotateCounterClockwise
            or Input.InputCommand.RotateClockwise)
        {
            RequestZoomNotice();
        }

        // Map reports how many commands it wrote (0, 1 or 2), and they are posted in order: first,
        // then second.
        int written = Input.RenderCommandMap.Map(action, context, out Rendering.RenderCommand first, out Rendering.RenderCommand second);
        if (written > 0)
        {
            loop.Post(first);
        }

        if (written > 1)
        {
            loop.Post(second);
        }
    }

    /// <summary>
    /// Does nothing while there is no render loop.
    /// </summary>
    private void Post(in Rendering.RenderCommand command)
    {
        _loop?.Post(command);
    }
}
