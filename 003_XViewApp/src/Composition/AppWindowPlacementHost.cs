using Microsoft.UI.Windowing;
using Windows.Graphics;
using XView.App.Settings;

namespace XView.App.Composition;

// The window side of window-placement memory, backed by the window's own AppWindow: the window
// names its own pixel rectangle and show-state, so no Win32 handle is needed here. The dpiScale
// callback reports the DPI scale of the monitor the window sits on. Apply moves and resizes the
// window and maximizes it when the placement asks for that.
internal sealed class AppWindowPlacementHost(AppWindow window, Func<double> dpiScale) : IWindowPlacementHost
{
    private readonly AppWindow _window = window ?? throw new ArgumentNullException(nameof(window));
    private readonly Func<double> _dpiScale = dpiScale ?? throw new ArgumentNullException(nameof(dpiScale));

    public WindowSnapshot Capture()
    {
        return new WindowSnapshot(
            new PixelRect(_window.Position.X, _window.Position.Y, _window.Size.Width, _window.Size.Height),
            ReadState(),
            _dpiScale());
    }

    public void Apply(in WindowPlacement placement)
    {
        // Position and size are applied first, then maximize, so the restored normal bounds are
        // the saved rectangle rather than the current one.
        _window.MoveAndResize(new RectInt32(placement.X, placement.Y, placement.Width, placement.Height));
        // Maximize needs an overlapped presenter; other presenters get the move only, and a
        // Minimized state is not reapplied.
        if (placement.State == WindowShowState.Maximized
            && _window.Presenter is OverlappedPresenter presenter)
        {
            presenter.Maximize();
        }
    }

    private WindowShowState ReadState()
    {
        // Any presenter other than overlapped is reported as full screen.
        if (_window.Presenter is not OverlappedPresenter presenter)
        {
            return WindowShowState.FullScreen;
        }

        return presenter.State switch
        {
            OverlappedPresenterState.Maximized => WindowShowState.Maximized,
            OverlappedPresenterState.Minimized => WindowShowState.Minimized,
            _ => WindowShowState.Normal,
        };
    }
}
