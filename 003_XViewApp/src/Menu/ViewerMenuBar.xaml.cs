/*
 * A menu bar control that turns menu clicks into calls on two command objects and keeps item text
 * in step with two observable state objects. Every click handler calls its command with a
 * null-conditional call, so clicks do nothing until the caller sets Commands or ShellCommands.
 * Viewer state changes refresh the compiled bindings and rewrite the rotate and layout item labels
 * with a reason when the action is blocked. Shell state changes rebuild the recent-files submenu.
 * The constructor records each item's original XAML label before anything rewrites it, and
 * Unloaded detaches both state subscriptions.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using XView.Abstractions;
using XView.App.Controls;
using XView.App.Input;
using XView.Render.Layout;
using XView.Render.Viewport;
namespace XView.App.Menu;

public sealed partial class ViewerMenuBar : UserControl
{
    private IViewerCommands? _commands;
    private IShellCommands? _shellCommands;
    private ViewerState? _state;
    private ShellState? _shell;
    /// <summary>
    /// These base labels are read once from the XAML, so each ApplyCapabilityText call decorates
    /// the original text rather than text that a previous call already decorated.
    /// </summary>
    private readonly string _rotateClockwiseLabel;
    private readonly string _rotateCounterClockwiseLabel;
    private readonly string _rotateHalfTurnLabel;
    private readonly string _spreadLabel;
    private readonly string _spreadRightToLeftLabel;
    private readonly string _continuousLabel;

    /// <summary>ウインドウのコマンド実体(呼出し側が設定)。</summary>
    public IViewerCommands? Commands
    {
        get => _commands;
        set => _commands = value;
    }

    /// <summary>シェル状態のコマンド実体(呼出し側が設定)。</summary>
    public IShellCommands? ShellCommands
    {
        get => _shellCommands;
        set => _shellCommands = value;
    }

    /// <summary>
    /// Assigning the same instance returns early so the handler is not attached twice. The old
    /// state is unsubscribed before the swap. Setting null leaves no subscription and makes
    /// ApplyCapabilityText show the NothingOpen reason on all six capability items.
    /// </summary>
    public ViewerState? State
    {
        get => _state;
        set
        {
            if (ReferenceEquals(_state, value))
            {
                return;
            }
            if (_state is not null)
            {
                _state.PropertyChanged -= OnViewerStateChanged;
            }
            _state = value;
            if (_state is not null)
            {
                _state.PropertyChanged += OnViewerStateChanged;
            }
            Bindings.Update();
            ApplyCapabilityText();
        }
    }

    /// <summary>
    /// Works the same way as State: it skips the same instance and unsubscribes before the swap.
    /// The recent list is rebuilt right away, and a null shell passes a null list to
    /// RecentFilesMenu.Fill.
    /// </summary>
    public ShellState? Shell
    {
        get => _shell;
        set
        {
            if (ReferenceEquals(_shell, value))
            {
                return;
            }
            if (_shell is not null)
            {
                _shell.PropertyChanged -= OnShellStateChanged;
            }
            _shell = value;
            if (_shell is not null)
            {
                _shell.PropertyChanged += OnShellStateChanged;
            }
            RebuildRecentFiles();
            Bindings.Update();
        }
    }

    /// <summary>
    /// False when no state is set. Otherwise it is true only for FillWindow, so FitScreen and the
    /// other fit modes all give false.
    /// </summary>
    public bool IsFillWindow => _state is not null && _state.Status.Fit == FitMode.FillWindow;

    /// <summary>
    /// Falls back to LeftToRight when no state is set, so OnSinglePage always has a direction to pass.
    /// </summary>
    private ReadingDirection CurrentDirection =>
        _state is null ? ReadingDirection.LeftToRight : _state.Status.Direction;

    /// <summary>
    /// InitializeComponent must run first so the named items exist. The labels are captured before
    /// ApplyShortcutText or ApplyCapabilityText touch any item. Because no state is set yet, the
    /// capability labels start with the NothingOpen reason and the recent list is built from a null
    /// source.
    /// </summary>
    public ViewerMenuBar()
    {
        InitializeComponent();
        _rotateClockwiseLabel = RotateClockwiseItem.Text;
        _rotateCounterClockwiseLabel = RotateCounterClockwiseItem.Text;
        _rotateHalfTurnLabel = RotateHalfTurnItem.Text;
        _spreadLabel = SpreadItem.Text;
        _spreadRightToLeftLabel = SpreadRightToLeftItem.Text;
        _continuousLabel = ContinuousItem.Text;
        ApplyShortcutText();
        ApplyCapabilityText();
        RebuildRecentFiles();
        // The handler is attached only here, so any State or Shell assigned after an unload stays
        // subscribed until the next Unloaded event.
        Unloaded += OnUnloaded;
    }

    // ---- ファイルメニュー ----

    private void OnOpenFile(object sender, RoutedEventArgs e)
    {
        _commands?.OpenFile();
    }

    private void OnPreviousFile(object sender, RoutedEventArgs e)
    {
        _commands?.OpenPreviousFile();
    }

    private void OnNextFile(object sender, RoutedEventArgs e)
    {
        _commands?.OpenNextFile();
    }

    private void OnFileBook(object sender, RoutedEventArgs e)
    {
        _shellCommands?.FileCurrentBook();
    }

    /// <summary>
    /// Also passed to RecentFilesMenu.Fill as the click handler for each recent entry. The path
    /// comes from the item's Tag, and a Tag that is not a string, or is an empty string, is
    /// ignored.
    /// </summary>
    private void OnRecentOpen(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item &&
            item.Tag is string path &&
            path.Length > 0)
        {
            _shellCommands?.OpenRecent(path);
        }
    }

    private void OnRecentClear(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ClearRecentFiles();
    }

    private void OnCloseBook(object sender, RoutedEventArgs e)
    {
        _shellCommands?.CloseBook();
    }

    private void OnExit(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ExitApplication();
    }

    // ---- 表示メニュー ----

    private void OnSinglePage(object sender, RoutedEventArgs e)
    {
        // Single page keeps the current direction. For example, switching from a right-to-left
        // spread gives a right-to-left single page. With no state it uses LeftToRight.
        _commands?.SetViewMode(ViewModeKind.Single, CurrentDirection);
    }

    private void OnSpread(object sender, RoutedEventArgs e)
    {
        // Unlike single page, this always passes LeftToRight whatever the current direction, and
        // the right-to-left variant has its own item.
        _commands?.SetViewMode(ViewModeKind.Spread, ReadingDirection.LeftToRight);
    }

    private void OnSpreadRightToLeft(object sender, RoutedEventArgs e)
    {
        _commands?.SetViewMode(ViewModeKind.Spread, ReadingDirection.RightToLeft);
    }

    private void OnContinuous(object sender, RoutedEventArgs e)
    {
        // The continuous item selects the Webtoon mode and always reads top to bottom.
        _commands?.SetViewMode(ViewModeKind.Webtoon, ReadingDirection.TopToBottom);
    }

    private void OnFitWindow(object sender, RoutedEventArgs e)
    {
        // The fit-window item maps to FitScreen. FillWindow is a separate mode with its own item,
        // and IsFillWindow reports only that one.
        _commands?.SetFitMode(FitMode.FitScreen);
    }

    private void OnFitWidth(object sender, RoutedEventArgs e)
    {
        _commands?.SetFitMode(FitMode.FitWidth);
    }

    private void OnFitHeight(object sender, RoutedEventArgs e)
    {
        _commands?.SetFitMode(FitMode.FitHeight);
    }

    private void OnOriginalSize(object sender, RoutedEventArgs e)
    {
        _commands?.SetFitMode(FitMode.Original);
    }

    private void OnFillWindow(object sender, RoutedEventArgs e)
    {
        _commands?.SetFitMode(FitMode.FillWindow);
    }

    private void OnZoomIn(object sender, RoutedEventArgs e)
    {
        _commands?.ZoomIn();
    }

    private void OnZoomOut(object sender, RoutedEventArgs e)
    {
        _commands?.ZoomOut();
    }

    private void OnRotateClockwise(object sender, RoutedEventArgs e)
    {
        _commands?.RotateClockwise();
    }

    private void OnRotateCounterClockwise(object sender, RoutedEventArgs e)
    {
        _commands?.RotateCounterClockwise();
    }

    private void OnRotateHalfTurn(object sender, RoutedEventArgs e)
    {
        _commands?.RotateHalfTurn();
    }

    private void OnFullScreen(object sender, RoutedEventArgs e)
    {
        _commands?.ToggleFullScreen();
    }

    private void OnAlwaysOnTop(object sender, RoutedEventArgs e)
    {
        _commands?.ToggleAlwaysOnTop();
    }

    private void OnScreenMirroring(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ShowScreenMirroring();
    }

    private void OnToggleFolderList(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ToggleFolderList();
    }

    private void OnToggleToolBar(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ToggleToolBar();
    }

    private void OnToggleStatusBar(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ToggleStatusBar();
    }

    // ---- 移動メニュー ----

    private void OnFirstPage(object sender, RoutedEventArgs e)
    {
        _commands?.GoToFirstPage();
    }

    private void OnPreviousPage(object sender, RoutedEventArgs e)
    {
        _commands?.GoToPreviousPage();
    }

    private void OnNextPage(object sender, RoutedEventArgs e)
    {
        _commands?.GoToNextPage();
    }

    private void OnLastPage(object sender, RoutedEventArgs e)
    {
        _commands?.GoToLastPage();
    }

    private void OnGoToPage(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ShowGoToPage();
    }

    /// <summary>画質設定パネルを開く。</summary>
    private void OnImageQuality(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ShowImageQuality();
    }

    /// <summary>超解像パネルを開く。</summary>
    private void OnUpscale(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ShowUpscale();
    }

    /// <summary>超解像を実行する。</summary>
    private void OnRunUpscale(object sender, RoutedEventArgs e)
    {
        _shellCommands?.RunUpscale();
    }

    /// <summary>翻訳キューイング。</summary>
    private void OnTranslate(object sender, RoutedEventArgs e)
    {
        _shellCommands?.QueueTranslate();
    }

    /// <summary>超解像前後の比較表示を切り替える。</summary>
    private void OnToggleUpscaleComparison(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ToggleUpscaleComparison();
    }

    /// <summary>超解像結果を採用する。</summary>
    private void OnApplyUpscaleResult(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ApplyUpscaleResult();
    }

    // ---- ツール/ヘルプメニュー ----

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ShowSettings();
    }

    private void OnShortcutHelp(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ShowShortcutHelp();
    }

    private void OnChangeLog(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ShowChangeLog();
    }

    private void OnSaveDiagnosticLogs(object sender, RoutedEventArgs e)
    {
        _shellCommands?.SaveDiagnosticLogs();
    }

    private void OnFeedback(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ShowFeedback();
    }

    private void OnAbout(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ShowAbout();
    }

    private void OnClearRasterCache(object sender, RoutedEventArgs e)
    {
        _shellCommands?.ClearRasterCache();
    }

    // ---- 状態と表示 ----

    private void OnViewerStateChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts to every property name without filtering, so each change to viewer state
        // refreshes all bindings and all six capability labels.
        Bindings.Update();
        ApplyCapabilityText();
    }

    /// <summary>
    /// 各画像操作の理由をメニュー項目名へ反映する。
    /// </summary>
    private void ApplyCapabilityText()
    {
        // All three rotate items share one blocked reason, and ViewerCapability.Describe combines
        // each base label with it. With no state the reason is NothingOpen rather than null.
        string? rotateReason = _state is null ? ViewerCapability.NothingOpen : _state.RotateBlockedReason;
        RotateClockwiseItem.Text = ViewerCapability.Describe(_rotateClockwiseLabel, rotateReason);
        RotateCounterClockwiseItem.Text =
            ViewerCapability.Describe(_rotateCounterClockwiseLabel, rotateReason);
        RotateHalfTurnItem.Text = ViewerCapability.Describe(_rotateHalfTurnLabel, rotateReason);

        // Spread, right-to-left spread and continuous share the multi-page reason. The single-page
        // item is not decorated here, so it keeps its plain label.
        string? layoutReason =
            _state is null ? ViewerCapability.NothingOpen : _state.MultiPageBlockedReason;
        SpreadItem.Text = ViewerCapability.Describe(_spreadLabel, layoutReason);
        SpreadRightToLeftItem.Text =
            ViewerCapability.Describe(_spreadRightToLeftLabel, layoutReason);
        ContinuousItem.Text = ViewerCapability.Describe(_continuousLabel, layoutReason);
    }

    private void OnShellStateChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The event args are read with a null-conditional access. A null or empty property name,
        // the usual signal that every property changed, also triggers a rebuild. Changes to other
        // shell properties are ignored.
        string? name = e?.PropertyName;
        if (string.IsNullOrEmpty(name) ||
            string.Equals(name, nameof(ShellState.RecentBooks), StringComparison.Ordinal))
        {
            RebuildRecentFiles();
        }
    }

    private void RebuildRecentFiles()
    {
        // Fill receives the submenu, the recent list (null when no shell is set) and both
        // handlers, so each rebuilt entry routes through OnRecentOpen and the clear entry through
        // OnRecentClear.
        RecentFilesMenu.Fill(
            RecentMenu,
            _shell?.RecentBooks,
            OnRecentOpen,
            OnRecentClear);
    }

    /// <summary>機能表のショートカットを各メニュー項目へ反映する。</summary>
    private void ApplyShortcutText()
    {
        // Each item is paired with one InputCommand. Items not listed here, such as fill window,
        // go to page and the shell toggles other than the folder list, get no shortcut text from
        // this method.
        MenuShortcutText.Apply(OpenItem, InputCommand.OpenFile);
        MenuShortcutText.Apply(PreviousFileItem, InputCommand.PreviousFile);
        MenuShortcutText.Apply(NextFileItem, InputCommand.NextFile);
        MenuShortcutText.Apply(CloseItem, InputCommand.CloseFile);
        MenuShortcutText.Apply(SinglePageItem, InputCommand.ViewSingle);
        MenuShortcutText.Apply(SpreadItem, InputCommand.ViewSpread);
        MenuShortcutText.Apply(SpreadRightToLeftItem, InputCommand.ViewSpreadRightToLeft);
        MenuShortcutText.Apply(ContinuousItem, InputCommand.ViewContinuous);
        MenuShortcutText.Apply(FitWindowItem, InputCommand.FitWindow);
        MenuShortcutText.Apply(FitWidthItem, InputCommand.FitWidth);
        MenuShortcutText.Apply(FitHeightItem, InputCommand.FitHeight);
        MenuShortcutText.Apply(OriginalSizeItem, InputCommand.OriginalSize);
        MenuShortcutText.Apply(ZoomInItem, InputCommand.ZoomIn);
        MenuShortcutText.Apply(ZoomOutItem, InputCommand.ZoomOut);
        MenuShortcutText.Apply(RotateClockwiseItem, InputCommand.RotateClockwise);
        MenuShortcutText.Apply(RotateCounterClockwiseItem, InputCommand.RotateCounterClockwise);
        MenuShortcutText.Apply(RotateHalfTurnItem, InputCommand.RotateHalfTurn);
        MenuShortcutText.Apply(FullScreenItem, InputCommand.ToggleFullscreen);
        MenuShortcutText.Apply(AlwaysOnTopItem, InputCommand.ToggleAlwaysOnTop);
        MenuShortcutText.Apply(ScreenMirroringItem, InputCommand.ShowScreenMirroring);
        MenuShortcutText.Apply(FolderListItem, InputCommand.ToggleFolderList);
        MenuShortcutText.Apply(UpscaleItem, InputCommand.ShowUpscale);
        MenuShortcutText.Apply(RunUpscaleItem, InputCommand.RunUpscale);
        MenuShortcutText.Apply(TranslateItem, InputCommand.QueueTranslate);
        MenuShortcutText.Apply(FirstPageItem, InputCommand.FirstPage);
        MenuShortcutText.Apply(PreviousPageItem, InputCommand.PreviousPage);
        MenuShortcutText.Apply(NextPageItem, InputCommand.NextPage);
        MenuShortcutText.Apply(LastPageItem, InputCommand.LastPage);
        MenuShortcutText.Apply(ShortcutHelpItem, InputCommand.ShowShortcutHelp);
    }

    /// <summary>
    /// Detaching the handlers stops the state objects from holding references to this control
    /// through their events. The fields are also cleared, so a later State or Shell assignment does
    /// not try to unsubscribe again. Item labels and bindings are left as they were, and commands
    /// stay set.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_state is not null)
        {
            _state.PropertyChanged -= OnViewerStateChanged;
            _state = null;
        }
        if (_shell is not null)
        {
            _shell.PropertyChanged -= OnShellStateChanged;
            _shell = null;
        }
    }
}
