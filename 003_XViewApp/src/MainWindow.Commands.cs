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
using XView.App.Collection;
using XView.App.Compare;
using XView.App.Controls;
using XView.App.Dialogs;
using XView.App.Diagnostics;
using XView.App.Display;
using XView.App.Input;
using XView.App.Rendering;
using XView.App.Session;
using XView.App.Upscale;
using XView.App.ViewModels;
using XView.App.Windowing;
using XView.Core.Decode;
using XView.Core.Drawing;
using XView.Core.Environment;
using XView.Core.Geo;
using XView.Core.Metadata;
using XView.Core.Origin;
using XView.Core.Raster;
using XView.Core.Settings;
using XView.Core.Text;
using XView.Core.Translate;
using XView.Core.Translate.Excel;
using XView.Core.Writing;
using XView.Native;
using XView.Render;
using XView.Render.Interop;
using XView.Render.Vector;
using XView.Render.Vector.Skia;
using XView.Core.Graphics;

namespace XView.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Escape peels back one layer per press, with the cascade choosing which layer; each branch
    /// does exactly one thing, so a press that closes an overlay never also leaves full screen or
    /// minimizes.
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
                // After minimizing, the hold watch keeps an eye on the physical key, so a held
                // Escape can move on to closing the window; the step is armed only on the minimize
                // branch.
                EscapeHold.Begin();
                break;
        }
    }

    /// <summary>
    /// Built lazily, on first use, and kept, so every minimize reuses the one watcher and its key,
    /// minimized and close callbacks are wired only once.
    /// </summary>
    private Input.EscapeHoldWatch EscapeHold => _escapeHold ??= new Input.EscapeHoldWatch(
        physicalDown: () => Input.PhysicalKeys.IsEscapeDown,
        minimized: () => Chrome.IsMinimized,
        close: Chrome.CloseWindow);

    private void PostMapped(Input.InputCommand action)
    {
        // Keyboard and menu commands have no pointer, so they anchor at the panel centre with an
        // amount of 1; a 800x600 panel anchors at (400, 300).
        Input.InputContext context = new(
            _direction, (float)SwapPanel.ActualWidth * 0.5f, (float)SwapPanel.ActualHeight * 0.5f, 1f);
        PostMapped(action, context);
    }

    private void PostMapped(Input.InputCommand action, in Input.InputContext context)
    {
        Rendering.RenderLoop loop = _loop;
        if (loop is null)
        {
            return;
        }

        // Every view-changing command asks for the zoom notice before posting, so the on-screen
        // scale is refreshed even when the mapping writes no render command.
        if (action is Input.InputCommand.ZoomIn or Input.InputCommand.ZoomOut or Input.InputCommand.Fit
            or Input.InputCommand.ActualSize or Input.InputCommand.RotateLeft or Input.InputCommand.RotateRight
            or Input.InputCommand.ToggleMirror)
        {
            RequestZoomNotice();
        }

        // One input command can become zero, one or two render commands; only the first "written"
        // outputs are valid, so second is posted only when written is 2 or more.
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

    private void Post(in Rendering.RenderCommand command)
    {
        _loop?.Post(command);
    }

    /// <summary>Lets the picture kept up across a close go, once no book follows it.</summary>
    private void DropHeldFrame() => Post(new Rendering.RenderCommand(Rendering.RenderCommandKind.DropHeldFrame));

    /// <summary>The book the render loop holds; disposing it closes the book and waits until its file is free.</summary>
    private IAsyncDisposable? TakeOpenBook() => _loop is null ? null : new Rendering.RenderLoopBookHandle(_loop);
}
