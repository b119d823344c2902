/*
 * Hosts the viewer content inside a toolbar, status bar, quick-file bar and folder list, and
 * forwards most of its properties straight to those child controls. ApplyChromeMode recomputes the
 * toolbar's row, margin, visibility and opacity whenever the assigned ViewerState raises any
 * change, the filing slots are applied, or the reveal flag changes. When ChromePlacement puts the
 * toolbar over the caption, pointer motion from the host or entering the reveal strip sets a
 * reveal flag. A one-second timer clears that flag after motion stops or the pointer leaves the
 * toolbar in full screen. Unloading stops the timer and detaches from the state.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using XView.App.Chrome;
using XView.App.Overlays;
using XView.App.Settings;
using XView.App.Update;
using XView.App.Upscale;
using XView.Core.Library;

namespace XView.App.Controls;

public sealed partial class ViewerChrome : UserControl
{
    /// <summary>The tall caption the extended frame reserves above the toolbar.</summary>
    internal const double TitleBarOverlayHeight = 32;

    /// <summary>Collapsed row height, so an overlapping toolbar costs the content no space.</summary>
    private static readonly GridLength NoRow = new(0);

    /// <summary>
    /// How long a revealed toolbar lingers after the last pointer motion, or after the pointer
    /// leaves it in full screen.
    /// </summary>
    private static readonly TimeSpan HideDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// One timer is shared by NotifyPointerMoved, the pointer handlers and OnHideTick, so stopping
    /// it anywhere cancels any pending hide.
    /// </summary>
    private readonly DispatcherTimer _hideTimer = new() { Interval = HideDelay };
    private ViewerState? _state;
    /// <summary>
    /// Set by hover or pointer motion and fed to TopChromePresentation.Resolve; ApplyChromeMode
    /// clears it whenever the toolbar is not over the caption.
    /// </summary>
    private bool _isRevealed;
    /// <summary>
    /// Owned here and handed to QuickFile in the constructor, so ApplyFilingSlots updates the same
    /// instance the bar shows.
    /// </summary>
    private readonly QuickFileBarState _filingSlots = new();

    public ViewerChrome()
    {
        InitializeComponent();
        QuickFile.State = _filingSlots;
        _hideTimer.Tick += OnHideTick;
        Unloaded += OnUnloaded;
        // Runs before any state is assigned; a null state resolves as not full screen and pinned.
        ApplyChromeMode();
    }

    public IViewerCommands Commands
    {
        get => ToolBar.Commands;
        set => ToolBar.Commands = value;
    }

    public ViewerState? State
    {
        get => _state;
        set
        {
            // Reassigning the same instance returns early, so the change handler is never
            // subscribed twice.
            if (ReferenceEquals(_state, value))
            {
                return;
            }

            // The old state is detached before the swap so it can no longer trigger layout changes
            // here.
            if (_state is not null)
            {
                _state.PropertyChanged -= OnStatePropertyChanged;
            }

            _state = value;
            if (_state is not null)
            {
                _state.PropertyChanged += OnStatePropertyChanged;
            }

            ToolBar.State = value;
            StatusBar.State = value;
            ApplyChromeMode();
        }
    }

    public UpdateNotice? UpdateNotice
    {
        get => StatusBar.UpdateNotice;
        set => StatusBar.UpdateNotice = value;
    }

    public UpscaleStatusNotice? UpscaleNotice
    {
        get => StatusBar.UpscaleNotice;
        set => StatusBar.UpscaleNotice = value;
    }

    /// <summary>Save-next-to-source commands.</summary>
    public IFilingSlotCommands? FilingCommands
    {
        get => QuickFile.Commands;
        set => QuickFile.Commands = value;
    }

    public void ApplyFilingSlots(FilingPreferences filing)
    {
        _filingSlots.Apply(filing);
        // Quick-file visibility depends on HasAnySlot, so the layout is recomputed after the slots
        // change.
        ApplyChromeMode();
    }

    public IFolderListCommands? FolderListCommands
    {
        get => FolderListView.Commands;
        set => FolderListView.Commands = value;
    }

    public bool IsFolderListPinned
    {
        get => FolderListView.IsPinned;
        set
        {
            FolderListView.IsPinned = value;
            // The hover strip is only needed while the list is unpinned.
            FolderRevealStrip.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public double FolderListPanelWidth
    {
        get => FolderListView.PanelWidth;
        set => FolderListView.PanelWidth = value;
    }

    public bool IsFolderListDockedRight
    {
        get => FolderListView.IsDockedRight;
        set
        {
            FolderListView.IsDockedRight = value;
            // The panel and its reveal strip sit on the same edge, so hovering that edge opens the
            // list from the side it docks to.
            FolderListView.HorizontalAlignment =
                value ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            FolderRevealStrip.HorizontalAlignment =
                value ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }
    }

    public double FolderListPanelOpacity
    {
        get => FolderListView.PanelOpacity;
        set => FolderListView.PanelOpacity = value;
    }

    /// <summary>The committed name filter.</summary>
    public string? FolderListFilter
    {
        get => FolderListView.FilterExpression;
        set => FolderListView.FilterExpression = value;
    }

    public void ApplyFolderListArrangement(BookListSortKey sort, bool descending, bool hasHidden)
    {
        FolderListView.ApplyArrangement(sort, descending, hasHidden);
    }

    public void ApplyFolderListDuplicates(System.Collections.Generic.IEnumerable<string> names)
    {
        FolderListView.ApplyDuplicateNames(names);
    }

    public UIElement? ViewerContent
    {
        get => ContentHost.Content as UIElement;
        set => ContentHost.Content = value;
    }

    public void ShowFolderPosition(
        string? directoryPath,
        System.Collections.Generic.IReadOnlyList<string> names,
        int currentIndex,
        int totalCount,
        int omittedCount)
    {
        FolderListView.Show(directoryPath, names, currentIndex, totalCount, omittedCount);
    }

    public void ClearFolderPosition()
    {
        FolderListView.Clear();
    }

    /// <summary>Returns whether there was a folder to open.</summary>
    public bool ToggleFolderList() => FolderListView.Toggle();

    private void OnStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        ApplyChromeMode();
    }

    private void ApplyChromeMode()
    {
        var fullScreen = _state?.IsFullScreen == true;
        // Comparing with != false treats a missing state as pinned; only an explicit false unpins
        // the toolbar.
        var pinned = _state?.IsToolBarPinned != false;
        var presentation = TopChromePresentation.Resolve(fullScreen, pinned, _isRevealed);
        var overCaption = ChromePlacement.OverCaption(fullScreen);

        // Over the caption, the toolbar is pushed below the caption strip.
        ToolBarHost.Margin = overCaption
            ? new Thickness(0, TitleBarOverlayHeight, 0, 0)
            : default;
        // The quick-file bar shares the toolbar's strip, but only in full screen.
        QuickFile.Visibility = fullScreen && _filingSlots.HasAnySlot
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Over the caption the toolbar row collapses to zero and the host spans both rows, so the
        // toolbar overlays the content instead of taking space. The resolved presentation then
        // decides visibility, opacity and the reveal strip.
        if (overCaption)
        {
            ToolBarRow.Height = NoRow;
            Grid.SetRowSpan(ToolBarHost, 2);
            ToolBarHost.VerticalAlignment = VerticalAlignment.Top;
            RevealStrip.Visibility = presentation.ShowRevealStrip
                ? Visibility.Visible
                : Visibility.Collapsed;
            ShowToolBar(presentation.IsVisible, presentation.Opacity);
            return;
        }

        // Otherwise the toolbar takes its own auto-sized row and is fully shown. The reveal flag
        // and any pending hide are reset, so a later return to the overlay starts from the
        // resolved default.
        _isRevealed = false;
        _hideTimer.Stop();
        ToolBarRow.Height = GridLength.Auto;
        Grid.SetRowSpan(ToolBarHost, 1);
        ToolBarHost.VerticalAlignment = VerticalAlignment.Top;
        RevealStrip.Visibility = Visibility.Collapsed;
        ShowToolBar(visible: true, opacity: 1);
    }

    private void ShowToolBar(bool visible, double opacity)
    {
        ToolBarHost.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ToolBarHost.Opacity = opacity;
    }

    private void OnRevealStripPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Entering the strip cancels a pending hide before revealing, so the toolbar cannot vanish
        // under the pointer.
        _hideTimer.Stop();
        _isRevealed = true;
        ApplyChromeMode();
    }

    private void OnToolBarPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Hovering the toolbar holds it open by cancelling the countdown; leaving it restarts the
        // countdown in full screen.
        _hideTimer.Stop();
    }

    private void OnFolderStripPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        FolderListView.RevealForHover();
    }

    private void OnFolderStripPointerExited(object sender, PointerRoutedEventArgs e)
    {
        FolderListView.EndHoverReveal();
    }

    private void OnToolBarPointerExited(object sender, PointerRoutedEventArgs e)
    {
        // Outside full screen no countdown starts, so leaving the toolbar does not hide it.
        if (_state?.IsFullScreen == true)
        {
            _hideTimer.Start();
        }
    }

    /// <summary>
    /// Pointer motion over the content reveals a hidden toolbar. Driven by the
    /// host rather than a transparent overlay, which would obscure the page.
    /// </summary>
    public void NotifyPointerMoved()
    {
        // Pointer motion is ignored unless full screen is active.
        if (_state?.IsFullScreen != true)
        {
            return;
        }

        _isRevealed = true;
        // Stop then Start restarts the countdown, so the hide comes one HideDelay after the last
        // motion: moves at 0 s and 0.6 s hide the toolbar at 1.6 s.
        _hideTimer.Stop();
        _hideTimer.Start();
        ApplyChromeMode();
    }

    private void OnHideTick(object? sender, object e)
    {
        // Stopped first so the hide runs once per countdown instead of on every interval.
        _hideTimer.Stop();
        _isRevealed = false;
        ApplyChromeMode();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Stops the timer and drops the handlers so neither can call into an unloaded control.
        // Nulling the state means that reassigning the same instance later passes the reference
        // check and subscribes again.
        _hideTimer.Stop();
        _hideTimer.Tick -= OnHideTick;
        if (_state is not null)
        {
            _state.PropertyChanged -= OnStatePropertyChanged;
            _state = null;
        }
    }
}
