/*
 * Drives a custom window title bar from a WindowChromeController and a ShellViewModel, both
 * supplied through dependency properties. Chrome changes go through OnChromeChanged and
 * OnChromePropertyChanged into SyncFromChrome. That method sets the full-screen button, shows
 * minimize and close only in full screen, switches auto-hide on or off, and then registers the
 * drag region and sizes the caption inset. Pointer handlers and the pin toggle pass their work to
 * a FullScreenAutoHide helper built over Root and the reveal strip. Loaded subscribes to XamlRoot
 * changes so the inset follows scale changes, and Unloaded detaches the helper and drops that
 * subscription.
 */
using Microsoft.UI.Xaml;
using PointerRoutedEventArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using ToolTipService = Microsoft.UI.Xaml.Controls.ToolTipService;
using UserControl = Microsoft.UI.Xaml.Controls.UserControl;
using VisualTreeHelper = Microsoft.UI.Xaml.Media.VisualTreeHelper;
using XamlRoot = Microsoft.UI.Xaml.XamlRoot;
using XamlRootChangedEventArgs = Microsoft.UI.Xaml.XamlRootChangedEventArgs;

namespace XView.App.Chrome;

// Custom title bar hosting the application menu. In full screen it auto-hides,
// and a thin reveal strip at the top brings it back along with minimize and close.
public sealed partial class TitleBarControl : UserControl
{
    // Fluent glyphs for the full-screen button.
    private const string EnterFullScreenGlyph = "\uE740";
    private const string ExitFullScreenGlyph = "\uE73F";

    /// <summary>
    /// Owns showing and hiding Root and the reveal strip; every pointer, pin and full-screen signal
    /// below ends up here.
    /// </summary>
    private readonly FullScreenAutoHide _autoHide;

    // The XamlRoot currently subscribed for re-insetting, if any.
    private XamlRoot? _watchedRoot;

    // The chrome window whose title bar we currently own, if any.
    private WindowChromeController? _titleBarOwner;

    public static readonly DependencyProperty ChromeProperty =
        DependencyProperty.Register(
            nameof(Chrome),
            typeof(WindowChromeController),
            typeof(TitleBarControl),
            new PropertyMetadata(null, OnChromeChanged));
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(
            nameof(ViewModel),
            typeof(XView.App.ViewModels.ShellViewModel),
            typeof(TitleBarControl),
            new PropertyMetadata(null, OnViewModelChanged));
    public static readonly DependencyProperty ShowResourceMeterProperty =
        DependencyProperty.Register(
            nameof(ShowResourceMeter),
            typeof(bool),
            typeof(TitleBarControl),
            new PropertyMetadata(false, OnShowResourceMeterChanged));
    public static readonly DependencyProperty MenuContentProperty =
        DependencyProperty.Register(
            nameof(MenuContent),
            typeof(UIElement),
            typeof(TitleBarControl),
            new PropertyMetadata(null, OnMenuContentChanged));

    // Raised when the pin toggle changes, so the host can react.
    public event EventHandler<MenuPinChangedEventArgs>? MenuPinChanged;

    public TitleBarControl()
    {
        this.InitializeComponent();
        // Must follow InitializeComponent, because Root and RevealStrip are x:Name fields that
        // stay null until the markup loads. CanHideBar lets the helper check whether any popups
        // are open.
        _autoHide = new FullScreenAutoHide(Root, RevealStrip, CanHideBar);
        this.Loaded += OnLoaded;
        this.Unloaded += OnUnloaded;
    }

    // The chrome controller this title bar drives.
    public WindowChromeController? Chrome
    {
        get => (WindowChromeController?)GetValue(ChromeProperty);
        set => SetValue(ChromeProperty, value);
    }

    public XView.App.ViewModels.ShellViewModel? ViewModel
    {
        get => (XView.App.ViewModels.ShellViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
    public bool ShowResourceMeter
    {
        get => (bool)GetValue(ShowResourceMeterProperty);
        set => SetValue(ShowResourceMeterProperty, value);
    }
    public UIElement? MenuContent
    {
        get => (UIElement?)GetValue(MenuContentProperty);
        set => SetValue(MenuContentProperty, value);
    }

    /// <summary>
    /// Lets the host set the pin state. Setting IsChecked in code does not raise Click, so
    /// MenuPinChanged is not echoed back to the host.
    /// </summary>
    public void SetMenuPinned(bool pinned)
    {
        MenuPinButton.IsChecked = pinned;
        _autoHide.SetPinned(pinned);
    }

    private static void OnChromeChanged(
        DependencyObject sender,
        DependencyPropertyChangedEventArgs args)
    {
        var owner = (TitleBarControl)sender;

        // Moves the PropertyChanged subscription from the old controller to the new one, so a
        // replaced controller no longer drives this bar.
        if (args.OldValue is WindowChromeController oldChrome)
        {
            oldChrome.PropertyChanged -= owner.OnChromePropertyChanged;
        }

        if (args.NewValue is WindowChromeController newChrome)
        {
            newChrome.PropertyChanged += owner.OnChromePropertyChanged;
        }

        // Also runs when the new value is null. In that case the bar resets to the windowed state.
        owner.SyncFromChrome();
    }

    private static void OnViewModelChanged(
        DependencyObject sender,
        DependencyPropertyChangedEventArgs args)
    {
        ((TitleBarControl)sender).Bindings.Update();
    }

    private static void OnMenuContentChanged(
        DependencyObject sender,
        DependencyPropertyChangedEventArgs args)
    {
        ((TitleBarControl)sender).MenuSlot.Content = args.NewValue;
    }

    private static void OnShowResourceMeterChanged(
        DependencyObject sender,
        DependencyPropertyChangedEventArgs args) =>
        ((TitleBarControl)sender).SyncResourceMeter();

    private void OnChromePropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A null property name means every property may have changed, so that case also triggers a
        // full sync. Maximize and always-on-top changes rerun the sync, which recomputes the
        // caption inset.
        if (args.PropertyName is null
            or nameof(WindowChromeController.IsFullScreen)
            or nameof(WindowChromeController.IsMaximized)
            or nameof(WindowChromeController.IsAlwaysOnTop))
        {
            SyncFromChrome();
        }
    }
    private void SyncResourceMeter()
    {
        var show = ShowResourceMeter;
        UsageMeter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Turns IsActive off together with collapsing the meter, so a hidden meter does not stay
        // active.
        UsageMeter.IsActive = show;
    }
    private void SyncFromChrome()
    {
        // With no controller this reads false. The bar then shows the enter glyph, collapses
        // minimize and close, and disables auto-hide.
        var isFullScreen = Chrome?.IsFullScreen == true;
        FullScreenButton.Content = isFullScreen ? ExitFullScreenGlyph : EnterFullScreenGlyph;
        SetLabel(FullScreenButton, isFullScreen ? "이전 크기로" : "전체 화면");

        // Outside full screen, minimize and close are collapsed here, so this bar shows them only
        // in full screen.
        var captionVisibility = isFullScreen ? Visibility.Visible : Visibility.Collapsed;
        MinimizeButton.Visibility = captionVisibility;
        CloseButton.Visibility = captionVisibility;

        _autoHide.SetEnabled(isFullScreen);
        AttachToSystemTitleBar();
    }

    private static void SetLabel(DependencyObject target, string label)
    {
        // Uses the same text for the tooltip and the automation name, so screen readers announce
        // what sighted users see.
        ToolTipService.SetToolTip(target, label);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(target, label);
    }

    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        // The null check avoids a second subscription if Loaded fires again before Unloaded.
        if (_watchedRoot is null && this.XamlRoot is { } root)
        {
            _watchedRoot = root;
            root.Changed += OnXamlRootChanged;
        }

        SyncResourceMeter();
        AttachToSystemTitleBar();
    }

    /// <summary>
    /// XamlRoot.Changed fires on size, visibility and rasterization-scale changes. A scale change
    /// alters the inset in effective pixels.
    /// </summary>
    private void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) =>
        AttachToSystemTitleBar();

    // Keep the actions clear of the real three caption buttons.
    private void AttachToSystemTitleBar()
    {
        var chrome = Chrome;
        var xamlRoot = this.XamlRoot;

        // Both are required: the controller supplies the caption width, and the root supplies the
        // scale used to convert it.
        if (chrome is null || xamlRoot is null)
        {
            return;
        }

        // Registers the drag region only once per controller instance and skips it on later syncs.
        if (!ReferenceEquals(_titleBarOwner, chrome))
        {
            chrome.UseAsTitleBar(DragRegion);
            _titleBarOwner = chrome;
        }

        CaptionInsetColumn.Width = new GridLength(
            CaptionInset.ToEffectivePixels(
                chrome.CaptionButtonWidth,
                xamlRoot.RasterizationScale));
    }

    private void OnMenuPinClick(object sender, RoutedEventArgs args)
    {
        // IsChecked already holds the toggled value when Click runs. The helper is updated before
        // the host is notified.
        var pinned = MenuPinButton.IsChecked == true;
        _autoHide.SetPinned(pinned);
        MenuPinChanged?.Invoke(this, new MenuPinChangedEventArgs(pinned));
    }

    private void OnFullScreenClick(object sender, RoutedEventArgs args) =>
        Chrome?.ToggleFullScreen();

    private void OnMinimizeClick(object sender, RoutedEventArgs args) =>
        Chrome?.MinimizeEvenFromFullScreen();

    private void OnCloseClick(object sender, RoutedEventArgs args) =>
        Chrome?.CloseWindow();

    private void OnRevealStripPointerEntered(
        object sender, PointerRoutedEventArgs args) => _autoHide.Reveal();

    private void OnBarPointerEntered(object sender, PointerRoutedEventArgs args) =>
        _autoHide.HoldOpen();

    private void OnBarPointerExited(object sender, PointerRoutedEventArgs args) =>
        _autoHide.ScheduleHide();

    /// <summary>
    /// Public so the host can forward pointer movement that this control does not receive itself.
    /// </summary>
    public void NotifyPointerMoved() => _autoHide.Move();

    private bool CanHideBar()
    {
        var xamlRoot = this.XamlRoot;
        // Returns false while any popup is open on this root, which keeps the bar from hiding
        // beneath an open popup. With no root yet, hiding is allowed.
        return xamlRoot is null ||
               VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot).Count == 0;
    }

    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        _autoHide.Detach();

        if (_watchedRoot is not null)
        {
            // Clearing the field lets the next Loaded subscribe again.
            _watchedRoot.Changed -= OnXamlRootChanged;
            _watchedRoot = null;
        }
    }
}
