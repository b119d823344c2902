using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace XView.App.Chrome;

/// <summary>
/// Tracks the window's presentation for bindings: compact, maximized or full screen, plus
/// always-on-top. State is re-read from the AppWindow presenter after every change, so external
/// changes such as a taskbar restore or a snap stay reflected.
/// </summary>
public sealed class WindowChromeController : ObservableObject
{
    private readonly Window _window;
    private readonly AppWindow _appWindow;
    private bool _isFullScreen;
    private bool _isMaximized;
    private bool _isAlwaysOnTop;
    /// <summary>
    /// Remembered when full screen is entered so that leaving it can bring back a maximized window.
    /// CycleWindowMode clears it to force a compact result.
    /// </summary>
    private bool _wasMaximizedBeforeFullScreen;

    public WindowChromeController(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        _window = window;
        _appWindow = window.AppWindow;

        // Extend content into the title bar to get a custom title bar.
        _window.ExtendsContentIntoTitleBar = true;

        // The caption buttons get a transparent background so the custom title bar drawn behind
        // them shows through.
        AppWindowTitleBar titleBar = _appWindow.TitleBar;
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;

        ApplyOverlappedChrome();

        // Subscribed before the first refresh, so later external presenter or size changes are
        // never missed.
        _appWindow.Changed += OnAppWindowChanged;
        RefreshFromPresenter();
    }

    /// <summary>True while the window is in full-screen presentation.</summary>
    public bool IsFullScreen
    {
        get => _isFullScreen;
        private set
        {
            // ChromeVisibility is derived from this flag, so bindings on it must be told whenever
            // the flag actually changes.
            if (SetProperty(ref _isFullScreen, value))
            {
                OnPropertyChanged(nameof(ChromeVisibility));
            }
        }
    }

    /// <summary>True while the window is in the maximized state.</summary>
    public bool IsMaximized
    {
        get => _isMaximized;
        private set => SetProperty(ref _isMaximized, value);
    }

    /// <summary>
    /// Visibility consumed by the shell chrome bindings. The menu bar, toolbar,
    /// status bar and title bar caption buttons collapse in full-screen mode.
    /// </summary>
    public Visibility ChromeVisibility
        => _isFullScreen ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>True while the window is minimized (hidden to the taskbar).</summary>
    public bool IsMinimized
        => _appWindow.Presenter is OverlappedPresenter op
           && op.State == OverlappedPresenterState.Minimized;

    /// <summary>True while the window stays above other windows.</summary>
    public bool IsAlwaysOnTop
    {
        get => _isAlwaysOnTop;
        private set => SetProperty(ref _isAlwaysOnTop, value);
    }

    /// <summary>
    /// Width in pixels of the caption button cluster, so the
    /// title bar drag region can reserve space for the minimize/maximize/close
    /// buttons drawn at the top-right corner.
    /// </summary>
    public int CaptionButtonWidth => _appWindow.TitleBar.RightInset;

    /// <summary>
    /// Declares a region of shell UI as the window title bar so the user can
    /// drag and double-click the window. Regions must be rectangles made of
    /// non-client-handling UI; clickable controls inside them still work.
    /// </summary>
    public void UseAsTitleBar(UIElement dragRegion)
    {
        ArgumentNullException.ThrowIfNull(dragRegion);
        _window.SetTitleBar(dragRegion);
    }

    /// <summary>Toggles between full-screen presentation and the restored state.</summary>
    public void ToggleFullScreen()
    {
        if (_isFullScreen)
        {
            ExitFullScreen();
        }
        else
        {
            EnterFullScreen();
        }
    }

    /// <summary>
    /// Advances the window through the compact, maximized and full-screen
    /// presentations.
    /// </summary>
    public void CycleWindowMode()
    {
        switch (WindowModeCycle.Next(_isFullScreen, _isMaximized))
        {
            case WindowModeStep.Restore:
                // Cleared before ExitFullScreen runs, otherwise the exit would re-maximize the
                // window and the cycle would never reach compact.
                _wasMaximizedBeforeFullScreen = false;
                ExitFullScreen();

                // Exit suppresses a maximize that belonged only to the old
                // full-screen presentation. Explicitly clear the underlying
                // maximized state too so the next mode is compact.
                if (_appWindow.Presenter is OverlappedPresenter compact)
                {
                    compact.Restore();
                }
                // Restore changes state without going through the setters, so the observable
                // properties are re-read here.
                RefreshFromPresenter();
                break;

            // If the presenter is not overlapped, no case matches and the call does nothing.
            case WindowModeStep.Maximize
                when _appWindow.Presenter is OverlappedPresenter maximized:
                maximized.Maximize();
                RefreshFromPresenter();
                break;

            case WindowModeStep.FullScreen
                when _appWindow.Presenter is OverlappedPresenter:
                EnterFullScreen();
                break;
        }
    }

    /// <summary>
    /// Enters full-screen presentation. The AppWindow FullScreen presenter
    /// covers the whole display originating from the current display.
    /// </summary>
    public void EnterFullScreen()
    {
        if (_isFullScreen)
        {
            return;
        }

        // Captured before SetPresenter: once the FullScreen presenter is active there is no
        // OverlappedPresenter state left to read.
        _wasMaximizedBeforeFullScreen = _isMaximized;
        _appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
        RefreshFromPresenter();
    }

    /// <summary>Restores the previous presentation and re-enables the chrome.</summary>
    public void ExitFullScreen()
    {
        if (!_isFullScreen)
        {
            return;
        }

        _appWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
        // The overlapped presenter does not keep the always-on-top flag across the swap, so the
        // remembered value is applied again.
        ApplyOverlappedChrome();

        if (_wasMaximizedBeforeFullScreen
            && _appWindow.Presenter is OverlappedPresenter op)
        {
            op.Maximize();
        }

        RefreshFromPresenter();
    }

    /// <summary>Minimizes the restored window to the taskbar.</summary>
    public void Minimize()
    {
        if (_appWindow.Presenter is OverlappedPresenter op)
        {
            op.Minimize();
        }
    }

    /// <summary>
    /// Minimizes the window regardless of its current presentation. Full screen
    /// is a temporary overlay, so minimizing must first restore the previous
    /// presentation or the user lands back in a maximized window after the
    /// taskbar entry is restored.
    /// </summary>
    public void MinimizeEvenFromFullScreen()
    {
        if (_isFullScreen)
        {
            ExitFullScreen();
        }

        // Minimize acts only on an OverlappedPresenter. That is why full screen has to be exited
        // first, or the call does nothing.
        Minimize();
    }

    /// <summary>Requests that the window close.</summary>
    public void CloseWindow() => _window.Close();

    /// <summary>Restores a minimized window to its previous presentation.</summary>
    public void RestoreIfMinimized()
    {
        if (_appWindow.Presenter is OverlappedPresenter op
            && op.State == OverlappedPresenterState.Minimized)
        {
            op.Restore();
        }
    }

    /// <summary>Flips the always-on-top setting.</summary>
    public void ToggleAlwaysOnTop() => SetAlwaysOnTop(!_isAlwaysOnTop);

    /// <summary>Sets whether the window stays above other windows.</summary>
    public void SetAlwaysOnTop(bool value)
    {
        // The field is set first so that the value survives while the presenter is full screen.
        // ApplyOverlappedChrome puts it back on exit.
        _isAlwaysOnTop = value;
        if (_appWindow.Presenter is OverlappedPresenter op)
        {
            op.IsAlwaysOnTop = value;
        }

        // Raised unconditionally because the field was written directly rather than through
        // SetProperty.
        OnPropertyChanged(nameof(IsAlwaysOnTop));
    }

    private void ApplyOverlappedChrome()
    {
        // Does nothing under the FullScreen presenter; the flag is applied again when the
        // overlapped presenter returns.
        if (_appWindow.Presenter is not OverlappedPresenter presenter)
        {
            return;
        }
        presenter.IsAlwaysOnTop = _isAlwaysOnTop;
    }

    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // An external change (taskbar restore, snap, the platform's own
        // F11 handling) must still be reflected in the managed state.
        if (args.DidPresenterChange || args.DidSizeChange)
        {
            RefreshFromPresenter();
        }
    }

    private void RefreshFromPresenter()
    {
        IsFullScreen = _appWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;
        if (_appWindow.Presenter is OverlappedPresenter op)
        {
            IsMaximized = op.State == OverlappedPresenterState.Maximized;
            // Reading the flag back from the presenter keeps the property in step with what the
            // platform actually reports.
            IsAlwaysOnTop = op.IsAlwaysOnTop;
        }
        else
        {
            // Full screen never counts as maximized. IsAlwaysOnTop is left at its last overlapped
            // value.
            IsMaximized = false;
        }
    }
}
