/*
 * Runs a side panel that lists the entries of one folder, marks the open entry, and lets the user
 * open, reorder, sort, hide, filter, resize, dock and fade it, passing each request out through
 * Commands instead of acting on it here. Show is the main entry point: it rebuilds the rows only
 * when it receives a different list object, then sets the selection, the caption and the
 * automation name. A new listing also reveals the panel, scrolls to the current entry and
 * announces it. Visibility is a small state machine in which HoldOpen and MaybeHide toggle
 * _holding, a 200 ms timer rechecks whether the pointer, a grab or the menu still blocks hiding,
 * and FadeAway does the showing and fading. Pinning skips the hold and keeps the panel shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using XView.App.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using XView.Core.Library;
using IOPath = System.IO.Path;
using WinRtPoint = Windows.Foundation.Point;

namespace XView.App.Overlays;

public sealed partial class FolderPositionOverlay : UserControl
{
    /// <summary>
    /// While a hold is active, MaybeHide is rechecked at this rate, so a released mouse button or
    /// lost capture that raised no event here still lets the panel go.
    /// </summary>
    private static readonly TimeSpan HoldPollInterval = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan HoldDuration = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan FadeDuration = TimeSpan.FromSeconds(1);

    private readonly DispatcherTimer _holdWatch = new() { Interval = HoldPollInterval };
    private readonly FadeAway _fade;
    private readonly double _rowHeight;
    /// <summary>
    /// The blink changes this resource brush's Opacity in place and never touches a row.
    /// </summary>
    private readonly SolidColorBrush? _duplicateBrush;
    /// <summary>
    /// Rebuild replaces this collection as a whole, and Clear empties it.
    /// </summary>
    private ObservableCollection<FolderPositionRow> _rows = new();
    /// <summary>
    /// Lookups ignore case, so a listed "A.zip" matches "a.zip" in the set.
    /// </summary>
    private readonly HashSet<string> _duplicateNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _duplicateBlink = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private bool _duplicateBright = true;
    /// <summary>
    /// The list the rows were last built from. Rebuild and CanUpdateSelectionOnly compare it by
    /// reference, and null forces the next Rebuild to run.
    /// </summary>
    private IReadOnlyList<string>? _names;
    private string? _directory;
    private FolderPositionRow? _contextRow;
    /// <summary>
    /// Index of the single row being dragged. It is -1 when no drag is running or the drag carries
    /// zero or several items.
    /// </summary>
    private int _dragFrom = -1;
    /// <summary>
    /// -1 means the current book is not in the list.
    /// </summary>
    private int _currentIndex = -1;
    private bool _isPinned;
    private bool _hasHiddenEntries;
    private BookListSortKey _sort = BookListSortKey.Name;
    private bool _sortDescending;
    private bool _isDockedRight;
    /// <summary>
    /// Cumulative horizontal title drag, shown as a render Translation until the drop picks a dock.
    /// </summary>
    private double _titleDrag;
    private double _panelWidth = FolderListWidth.Default;
    private double _panelOpacity = FolderListOpacity.Default;
    /// <summary>
    /// Set while ApplyPanelOpacity writes the slider, so OnOpacityChanged does not send a value
    /// that came from outside back to Commands.
    /// </summary>
    private bool _applyingOpacity;
    private bool _pointerOverPanel;
    private bool _pointerOverStrip;
    /// <summary>
    /// Set when a grip resize or row drag starts and cleared when it completes. IsGrabbed reads it
    /// so the panel does not fade mid-gesture.
    /// </summary>
    private bool _sawGrabStart;
    private bool _menuOpen;
    /// <summary>
    /// True exactly while _holdWatch runs. HoldOpen and MaybeHide keep the two in step.
    /// </summary>
    private bool _holding;
    /// <summary>
    /// The last hit-test state applied, so ApplyInteractivity touches the elements only when the
    /// state changes.
    /// </summary>
    private bool _interactive;

    public FolderPositionOverlay()
    {
        InitializeComponent();
        // The Resources lookups need InitializeComponent to have run, and each cast throws if its
        // key holds another type.
        _duplicateBrush = (SolidColorBrush)Resources["FolderEntryDuplicateBrush"];
        _duplicateBlink.Tick += OnDuplicateBlink;

        _fade = new FadeAway(FolderPanel, HoldDuration, FadeDuration);
        _rowHeight = (double)Resources["FolderEntryRowHeight"];
        Width = _panelWidth;

        OpacitySlider.Minimum = FolderListOpacity.Minimum;
        OpacitySlider.Maximum = FolderListOpacity.Maximum;
        OpacitySlider.StepFrequency = FolderListOpacity.Step;
        // Runs before ValueChanged is hooked, so the initial slider value raises nothing toward
        // Commands.
        ApplyPanelOpacity(FolderListOpacity.Default);
        OpacitySlider.ValueChanged += OnOpacityChanged;

        InitializeHold();

        Rows.ItemsSource = _rows;
        Rows.ItemClick += OnEntryClick;
        Rows.SizeChanged += OnRowsSizeChanged;
        Rows.DragItemsStarting += OnDragItemsStarting;
        Rows.DragItemsCompleted += OnDragItemsCompleted;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Clearing _names defeats Rebuild's reference check, so the same list object is rebuilt with
    /// fresh duplicate flags. The blink restarts at the bright 0.62 phase and runs only while the
    /// set is non-empty.
    /// </summary>
    public void ApplyDuplicateNames(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        _duplicateNames.Clear();
        foreach (var name in names) _duplicateNames.Add(name);
        // The list is kept aside first because _names must be null for Rebuild to proceed.
        var source = _names;
        _names = null;
        if (source is not null) Rebuild(source);
        _duplicateBright = true;
        if (_duplicateBrush is not null) _duplicateBrush.Opacity = 0.62;
        if (_duplicateNames.Count > 0) _duplicateBlink.Start();
        else _duplicateBlink.Stop();
    }

    private void OnDuplicateBlink(object? sender, object e)
    {
        // With the 450 ms interval, one bright-to-dim cycle takes 900 ms.
        _duplicateBright = !_duplicateBright;
        if (_duplicateBrush is not null)
            _duplicateBrush.Opacity = _duplicateBright ? 0.62 : 0.18;
    }

    public IFolderListCommands? Commands { get; set; }

    public string FilterExpression
    {
        get => FilterBox.Text;
        // A null value becomes an empty filter.
        set => FilterBox.Text = value ?? string.Empty;
    }

    /// <summary>
    /// Each edit is forwarded unchanged; this control never filters its rows itself.
    /// </summary>
    private void OnFilterTextChanged(object sender, TextChangedEventArgs e)
        => Commands?.SetFolderListFilter(FilterBox.Text);

    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            // _isPinned is stored before PinButton changes, so OnPinChanged sees no difference and
            // this setter never reports back to Commands.
            if (_isPinned == value) return;
            _isPinned = value;
            PinButton.IsChecked = value;
            ApplyPinState();
        }
    }

    public double PanelWidth
    {
        get => _panelWidth;
        set
        {
            // The width is clamped to the live viewport, which is 0 before XamlRoot exists.
            var clamped = FolderListWidth.ClampToViewport(value, ViewportWidth);
            // Changes under 0.01 are ignored, so drag noise causes no relayout.
            if (Math.Abs(_panelWidth - clamped) < 0.01) return;
            _panelWidth = clamped;
            Width = clamped;
        }
    }

    public bool IsDockedRight
    {
        get => _isDockedRight;
        set
        {
            // Docked right, the grip and border move to the left edge, the side facing the
            // content.
            _isDockedRight = value;
            ResizeGrip.HorizontalAlignment = value ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            Backdrop.BorderThickness = value
                ? new Thickness(1, 0, 0, 0)
                : new Thickness(0, 0, 1, 0);
        }
    }

    public double PanelOpacity
    {
        get => _panelOpacity;
        set => ApplyPanelOpacity(value);
    }

    public void Show(
        string directoryPath,
        IReadOnlyList<string> names,
        int currentIndex,
        int totalCount = -1,
        int omittedCount = 0)
    {
        ArgumentNullException.ThrowIfNull(names);

        // An empty list still sets _directory, so HasFolder holds and Toggle can show the notice.
        // The panel is revealed but neither centred nor announced.
        if (names.Count == 0)
        {
            // EmptyText carries the reason — "nothing here" and
            // "the filter matched nothing".
            _directory = directoryPath;
            // Rebuilding with the empty list drops the previous rows.
            Rebuild(names);
            _currentIndex = -1;
            Rows.SelectedIndex = -1;
            PositionText.Text = string.Empty;
            EmptyText.Text = FolderListEmptyNotice.Compose(
                FilterBox.Text,
                Math.Max(totalCount, 0),
                Math.Max(omittedCount, 0));
            EmptyText.Visibility = Visibility.Visible;
            AutomationProperties.SetName(FolderPanel, EmptyText.Text);
            Reveal();
            return;
        }
        EmptyText.Visibility = Visibility.Collapsed;

        // A page-turn within an unchanged directory moves only the
        // selection — re-basing the rows, scrolling and announcing for that
        // would make every arrow key crawl a panel this size.
        var selectionOnly = CanUpdateSelectionOnly(_directory, directoryPath, _names, names);

        _directory = directoryPath;
        Rebuild(names);
        // An out-of-range index becomes -1. For example, 5 with 3 rows gives the caption "— / 3".
        _currentIndex = currentIndex >= 0 && currentIndex < _rows.Count ? currentIndex : -1;
        Rows.SelectedIndex = _currentIndex;

        PositionText.Text = Caption(_currentIndex, _rows.Count);
        AutomationProperties.SetName(FolderPanel, Sentence(_currentIndex, _rows.Count));
        // Selection-only updates still refresh the caption and automation name but skip reveal,
        // scroll and announcement.
        if (selectionOnly) return;

        Reveal();
        CenterCurrent();
        Announce();
    }

    /// <summary>
    /// Both conditions must hold: the same list instance, with contents never compared, and the
    /// same directory ignoring case.
    /// </summary>
    internal static bool CanUpdateSelectionOnly(
        string? previousDirectory,
        string? nextDirectory,
        IReadOnlyList<string>? previousNames,
        IReadOnlyList<string>? nextNames)
        => ReferenceEquals(previousNames, nextNames)
            && string.Equals(previousDirectory, nextDirectory, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only stored here. OnMenuOpening reads these values to set the check marks and enable states.
    /// </summary>
    public void ApplyArrangement(BookListSortKey sort, bool descending, bool hasHidden)
    {
        _sort = sort;
        _sortDescending = descending;
        _hasHiddenEntries = hasHidden;
    }

    public void RevealForHover()
    {
        // Stays set until EndHoverReveal and counts in IsPointerOver, so the panel holds while the
        // strip is hovered.
        _pointerOverStrip = true;
        HoldOpen();
    }

    public void EndHoverReveal()
    {
        _pointerOverStrip = false;
        MaybeHide();
    }

    public void Dismiss()
    {
        // The hold ends before FadeAway.Dismiss, so a pending poll tick cannot reveal the panel
        // again.
        _holding = false;
        _holdWatch.Stop();
        _fade.Dismiss();
    }

    public void Clear()
    {
        Dismiss();
        EmptyText.Visibility = Visibility.Collapsed;
        // With _directory null, HasFolder is false, and Toggle and HoldOpen do nothing until the
        // next Show.
        _directory = null;
        _names = null;
        _rows.Clear();
        Rows.ItemsSource = null;
        _currentIndex = -1;
        PositionText.Text = string.Empty;
    }

    public bool Toggle()
    {
        // Returns false only when no folder is loaded.
        if (!HasFolder) return false;
        if (FolderPanel.Visibility == Visibility.Visible) Dismiss();
        else { Reveal(); CenterCurrent(); }
        return true;
    }

    /// Width of the viewport the panel sizes and anchors against.
    private double ViewportWidth => XamlRoot?.Size.Width ?? 0;

    private void OnTitleManipulationStarted(object sender, ManipulationStartedRoutedEventArgs e)
    {
        _titleDrag = 0;
        HoldOpen();
    }

    private void OnTitleManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
    {
        // Cumulative rather than per-step translation, so the offset always measures from where
        // the drag began.
        _titleDrag = e.Cumulative.Translation.X;
        Translation = new Vector3((float)_titleDrag, 0, 0);
        e.Handled = true;
    }

    private void OnTitleManipulationCompleted(object sender, ManipulationCompletedRoutedEventArgs e)
    {
        // home is the panel's left edge in the viewport. With a 1000 viewport and a 300 panel
        // docked right, home is 700, and a -500 drag hands a left edge of 200 to Resolve.
        var home = _isDockedRight ? ViewportWidth - ActualWidth : 0;
        var dock = FolderListDock.Resolve(home + _titleDrag, ActualWidth, ViewportWidth, _isDockedRight);

        // The offset is cleared in the same pass as the dock change.
        Translation = Vector3.Zero;
        _titleDrag = 0;

        // The dock drives IsDockedRight; assigning first would snap the
        // panel to its old edge for one frame before the flip. Per panel.
        IsDockedRight = dock;
        Commands?.SetFolderListDock(dock);
        MaybeHide();
        e.Handled = true;
    }

    private void OnGripManipulationStarted(object sender, ManipulationStartedRoutedEventArgs e)
    {
        _sawGrabStart = true;
        HoldOpen();
    }

    private void OnGripManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Docked right, the grip sits on the left edge, so moving left must widen the panel: an X
        // of -20 becomes +20.
        var delta = _isDockedRight ? -e.Delta.Translation.X : e.Delta.Translation.X;
        // Goes through the PanelWidth setter, which clamps to the viewport a second time.
        PanelWidth = FolderListWidth.Resize(_panelWidth, delta, ViewportWidth);
        e.Handled = true;
    }

    private void OnGripManipulationCompleted(object sender, ManipulationCompletedRoutedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        _sawGrabStart = false;
        // Per panel: one panel's width never reaches the other.
        Commands?.SetFolderListWidth(_panelWidth);
        MaybeHide();
        e.Handled = true;
    }

    private void OnGripPointerEntered(object sender, PointerRoutedEventArgs e)
        => ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);

    private void OnGripPointerExited(object sender, PointerRoutedEventArgs e)
        => ProtectedCursor = null;

    private void OnPanelContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The row under the context request, or null over empty space or non-row content.
        _contextRow = (args.OriginalSource as FrameworkElement)?.DataContext as FolderPositionRow;
    }

    private void OnMenuOpening(object? sender, object e)
    {
        _menuOpen = true;
        HoldOpen();

        // At most one sort item ends up checked, and Manual ignores direction.
        SortNameAscendingItem.IsChecked = !_sortDescending && _sort == BookListSortKey.Name;
        SortNameDescendingItem.IsChecked = _sortDescending && _sort == BookListSortKey.Name;
        SortDateAscendingItem.IsChecked = !_sortDescending && _sort == BookListSortKey.Date;
        SortDateDescendingItem.IsChecked = _sortDescending && _sort == BookListSortKey.Date;
        SortSizeAscendingItem.IsChecked = !_sortDescending && _sort == BookListSortKey.Size;
        SortSizeDescendingItem.IsChecked = _sortDescending && _sort == BookListSortKey.Size;
        SortManualItem.IsChecked = _sort == BookListSortKey.Manual;

        // Hiding needs a target row; without one the item stays disabled with the generic label.
        HideEntryItem.IsEnabled = _contextRow is not null;
        HideEntryItem.Text = _contextRow is not null
            ? string.Create(CultureInfo.CurrentCulture, $"\"{_contextRow.FullName}\" 목록에서 빼기 (파일은 그대로 둡니다)")
            : "목록에서 빼기 (파일은 그대로 둡니다)";
        RestoreEntriesItem.IsEnabled = _hasHiddenEntries;
    }

    private void OnMenuClosed(object? sender, object e)
    {
        _menuOpen = false;
        MaybeHide();
    }

    private void OnSortNameAscending(object sender, RoutedEventArgs e) => Commands?.SortFolderList(BookListSortKey.Name, false);
    private void OnSortNameDescending(object sender, RoutedEventArgs e) => Commands?.SortFolderList(BookListSortKey.Name, true);
    private void OnSortDateAscending(object sender, RoutedEventArgs e) => Commands?.SortFolderList(BookListSortKey.Date, false);
    private void OnSortDateDescending(object sender, RoutedEventArgs e) => Commands?.SortFolderList(BookListSortKey.Date, true);
    private void OnSortSizeAscending(object sender, RoutedEventArgs e) => Commands?.SortFolderList(BookListSortKey.Size, false);
    private void OnSortSizeDescending(object sender, RoutedEventArgs e) => Commands?.SortFolderList(BookListSortKey.Size, true);

    private void OnHideEntry(object sender, RoutedEventArgs e)
    {
        if (_contextRow is not null) Commands?.HideFromFolderList(_contextRow.FullName);
    }

    private void OnRestoreEntries(object sender, RoutedEventArgs e) => Commands?.RestoreFolderList();

    private void OnFindDuplicates(object sender, RoutedEventArgs e) => Commands?.FindDuplicates();

    private void OnDragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        _sawGrabStart = true;
        HoldOpen();
        // Multi-item drags store -1, so OnDragItemsCompleted ignores them.
        _dragFrom = e.Items.Count == 1 && e.Items[0] is FolderPositionRow row ? _rows.IndexOf(row) : -1;
    }

    private void OnDragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        _sawGrabStart = false;
        MaybeHide();
        var from = _dragFrom;
        _dragFrom = -1;
        // The hold is released before any early return, so even an ignored drop lets the panel
        // fade.
        if (from < 0 || args.Items.Count != 1 || args.Items[0] is not FolderPositionRow row) return;

        // The row's index is read after the drop, which gives its new position in _rows.
        var to = _rows.IndexOf(row);
        // -1 means the row left the list, and an equal index means nothing moved.
        if (to < 0 || to == from) return;

        Commands?.ReorderFolderList(from, to);
    }

    private bool IsPointerOver => _pointerOverPanel || _pointerOverStrip;

    /// <summary>
    /// True while any of the three holds: a pointer capture, a grab flag, or the physical primary
    /// button.
    /// </summary>
    private bool IsGrabbed => FolderListHide.IsGrabbed(
        HasPointerCapture,
        _sawGrabStart,
        PhysicalMouseButtons.IsPrimaryDown);

    private bool HasPointerCapture =>
        ResizeGrip.PointerCaptures?.Count > 0
        || Rows.PointerCaptures?.Count > 0
        || FolderPanel.PointerCaptures?.Count > 0;

    private void InitializeHold() => _holdWatch.Tick += OnHoldTick;

    private void ShutdownHold()
    {
        _holdWatch.Stop();
        _holdWatch.Tick -= OnHoldTick;
    }

    private void HoldOpen()
    {
        // Interactivity is updated even when pinned or already holding, so a pointer entering a
        // pinned panel makes it hit-testable.
        if (!HasFolder) return;
        ApplyInteractivity();
        // Pinned panels take no hold and start no poll.
        if (_isPinned || _holding) return;
        _holding = true;
        _fade.Hold();
        _holdWatch.Start();
    }

    private void MaybeHide()
    {
        if (!_holding) return;
        // Leaves the hold only once CanHide agrees. Reveal then finds no blocker and hands the
        // panel to FadeAway.Show.
        if (!FolderListHide.CanHide(_isPinned, IsPointerOver, IsGrabbed, _menuOpen)) return;
        _holding = false;
        _holdWatch.Stop();
        ApplyInteractivity();
        Reveal();
    }

    /// A closed panel never takes a pointer.
    private void ApplyInteractivity()
    {
        // Hovering the strip alone keeps the panel up but does not let it take the pointer; only
        // pinning or hovering the panel itself does.
        var interactive = _isPinned || _pointerOverPanel;
        if (_interactive == interactive) return;
        _interactive = interactive;
        Backdrop.IsHitTestVisible = interactive;
        Rows.IsHitTestVisible = interactive;
        OpacitySlider.IsHitTestVisible = interactive;
    }

    private void OnHoldTick(object? sender, object e) => MaybeHide();

    private void OnPanelPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        _pointerOverPanel = true;
        HoldOpen();
    }

    private void OnPanelPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // The position is rechecked geometrically on every move instead of trusting Entered and
        // Exited pairing.
        _pointerOverPanel = IsInsidePanel(e);
        if (_pointerOverPanel) HoldOpen();
        else MaybeHide();
    }

    private void OnPanelPointerExited(object sender, PointerRoutedEventArgs e)
    {
        // An exit event may arrive while the point is still inside the bounds, so geometry
        // decides.
        _pointerOverPanel = IsInsidePanel(e);
        MaybeHide();
    }

    private bool IsInsidePanel(PointerRoutedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        var position = e.GetCurrentPoint(FolderPanel).Position;
        return FolderListHide.IsPointerInside(
            position.X,
            position.Y,
            FolderPanel.ActualWidth,
            FolderPanel.ActualHeight);
    }

    private bool HasFolder => _directory is not null;

    private void Rebuild(IReadOnlyList<string> names)
    {
        // The same listing again: rebuilding anyway would throw away every
        // row's rendered label on each page-turn scrub.
        if (ReferenceEquals(_names, names)) return;

        var rows = new ObservableCollection<FolderPositionRow>();
        for (var i = 0; i < names.Count; i++)
            rows.Add(FolderPositionRow.From(names[i], i + 1, _duplicateNames.Contains(names[i])));
        _rows = rows;
        _names = names;
        Rows.ItemsSource = rows;
    }

    private void CenterCurrent()
    {
        if (_rows.Count == 0) return;
        // VisibleCount derives how many rows fit in the list's height. FirstVisibleIndex picks the
        // top row, and Leading alignment places that row at the top.
        var visible = FolderListScroll.VisibleCount(Rows.ActualHeight, _rowHeight);
        var index = FolderListScroll.FirstVisibleIndex(_rows.Count, _currentIndex, visible);
        Rows.ScrollIntoView(_rows[index], ScrollIntoViewAlignment.Leading);
    }

    private void Reveal()
    {
        // Three outcomes: pinned holds without a poll, a present blocker starts a polled hold, and
        // otherwise FadeAway shows the panel.
        if (_isPinned)
        {
            _fade.Hold();
        }
        else if (!FolderListHide.CanHide(_isPinned, IsPointerOver, IsGrabbed, _menuOpen))
        {
            HoldOpen();
        }
        else
        {
            _fade.Show();
        }
    }

    private void ApplyPanelOpacity(double opacity)
    {
        // Every outside value passes through the same clamp before reaching both the backdrop and
        // the slider.
        var clamped = FolderListOpacity.Clamp(opacity);
        _panelOpacity = clamped;
        Backdrop.Opacity = clamped;
        _applyingOpacity = true;
        try { OpacitySlider.Value = clamped; }
        finally { _applyingOpacity = false; }
    }

    /// Command-initiated values (toolbar cycle, Alt+arrow, restored session)
    /// reach the panel through PanelOpacity, never through this path.
    private void OnOpacityChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // A slider write from ApplyPanelOpacity returns here without reporting.
        if (_applyingOpacity) return;
        ArgumentNullException.ThrowIfNull(e);
        _panelOpacity = FolderListOpacity.Clamp(e.NewValue);
        Backdrop.Opacity = _panelOpacity;
        // The menu's Opacity item and Alt+Down/Up read IsOpacityAt(), which
        // only learns here that a drag has landed — the per-panel event alone
        // would leave it a step behind.
        Commands?.SetFolderListOpacity(_panelOpacity);
        // Holding keeps the panel up while the slider is dragged.
        HoldOpen();
    }

    private void ApplyPinState()
    {
        ApplyInteractivity();
        if (_isPinned)
        {
            // Pinning ends any hold, since a pinned panel does not poll.
            _holding = false;
            _holdWatch.Stop();
        }
        // Pinning with no folder stores the state but shows nothing.
        if (_isPinned && !HasFolder) return;
        // Unpinning also passes through Reveal, which starts a hold if the pointer is still over
        // the panel.
        Reveal();
        if (_isPinned) CenterCurrent();
    }

    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        // A null IsChecked counts as unpinned.
        var pinned = PinButton.IsChecked == true;
        if (_isPinned == pinned) return;
        _isPinned = pinned;
        ApplyPinState();
        Commands?.SetFolderListPinned(pinned);
    }

    private void OnEntryClick(object sender, ItemClickEventArgs e)
    {
        // A path cannot be built without a directory, so the click is ignored.
        if (e.ClickedItem is not FolderPositionRow row || string.IsNullOrEmpty(_directory)) return;
        // ShouldOpen weighs modifier keys and selection count, so clicks that extend a selection
        // do not open a book.
        if (!FolderListOpenIntent.ShouldOpen(ModifierState.Current(), Rows.SelectedItems.Count)) return;
        Commands?.OpenBook(IOPath.Combine(_directory, row.FullName));
    }

    /// <summary>
    /// Any height change alters how many rows fit, so the list re-centres.
    /// </summary>
    private void OnRowsSizeChanged(object sender, SizeChangedEventArgs e) => CenterCurrent();

    /// <summary>
    /// A 0-based index is shown 1-based: index 4 of 12 gives "5 / 12", and -1 gives "— / 12".
    /// </summary>
    private static string Caption(int currentIndex, int total) =>
        currentIndex < 0
            ? string.Create(CultureInfo.CurrentCulture, $"— / {total}")
            : string.Create(CultureInfo.CurrentCulture, $"{currentIndex + 1} / {total}");

    /// <summary>
    /// Reads _rows[currentIndex], so it must run after Rebuild has set the rows.
    /// </summary>
    private string Sentence(int currentIndex, int total) =>
        currentIndex < 0
            ? string.Create(CultureInfo.CurrentCulture, $"{total}권, 현재 책을 목록에서 찾지 못했습니다")
            : string.Create(CultureInfo.CurrentCulture, $"{total}권 중 {currentIndex + 1}번째, {_rows[currentIndex].FullName}");

    /// Focus stays with the reader; only the screen reader is told.
    private void Announce()
    {
        // The peer can be null, in which case nothing is raised.
        var peer = FrameworkElementAutomationPeer.FromElement(FolderPanel);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Stops both timers so no tick runs against the unloaded control, and detaches handlers
        // including this one.
        _duplicateBlink.Stop();
        _duplicateBlink.Tick -= OnDuplicateBlink;
        ShutdownHold();
        _fade.Dismiss();
        Rows.ItemClick -= OnEntryClick;
        Rows.SizeChanged -= OnRowsSizeChanged;
        Rows.DragItemsStarting -= OnDragItemsStarting;
        Rows.DragItemsCompleted -= OnDragItemsCompleted;
        Unloaded -= OnUnloaded;
    }
}
