/*
 * Serves as the viewer's right-click menu, forwarding each item click to one of two optional
 * command sinks: viewer commands for navigation, layout, fit and rotation, and shell commands for
 * book-level actions. Every handler does nothing when its sink is null. Item state is not kept
 * live. Each time the menu opens, OnOpening reads the current ViewerState and the shell commands
 * and resets the enabled, checked, visible and text values of the items. The host assigns
 * Commands, ShellCommands and State. While any of them is null, the items that depend on it stay
 * disabled or unchecked.
 */
using System;
using System.Linq;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using XView.App.Controls;
using XView.App.Input;
using XView.App.Menu;
using XView.Render.Layout;
using XView.Render.Viewport;
using XView.Abstractions;

namespace XView.App.Menu
{
    public sealed partial class ViewportContextMenu : MenuFlyout
    {
        private IViewerCommands? _commands;
        private IShellCommands? _shellCommands;
        private ViewerState? _state;
        /// <summary>
        /// These hold the item labels as written in XAML. ApplyCapabilities rewrites Text on every
        /// opening, so it builds from these stored originals. Blocked reasons therefore replace
        /// each other instead of piling up on the label.
        /// </summary>
        private readonly string _rotateMenuLabel;
        private readonly string _spreadLabel;
        private readonly string _spreadRightToLeftLabel;
        private readonly string _continuousLabel;
        private readonly string _recompressLabel;
        private readonly string _queueRecompressLabel;

        public ViewportContextMenu()
        {
            // This must run first because the lines below read the named menu items that it
            // creates.
            InitializeComponent();
            _rotateMenuLabel = RotateMenu.Text;
            _spreadLabel = SpreadItem.Text;
            _spreadRightToLeftLabel = SpreadRightToLeftItem.Text;
            _continuousLabel = ContinuousItem.Text;
            _recompressLabel = RecompressItem.Text;
            _queueRecompressLabel = QueueRecompressItem.Text;
            ApplyShortcutText();
            // Refreshing in Opening means the item state matches the viewer at the moment the menu
            // is shown, even if State changed after it was assigned.
            Opening += OnOpening;
        }

        /// <summary>
        /// The setter only stores the value and refreshes nothing; a new sink takes effect on the
        /// next click or opening.
        /// </summary>
        public IViewerCommands? Commands
        {
            get => _commands;
            set => _commands = value;
        }

        /// <summary>책 단위 셸 명령. 없거나 책이 열려 있지 않으면
        /// 우클릭 메뉴의 책 단위 항목이 비활성화된다.</summary>
        public IShellCommands? ShellCommands
        {
            get => _shellCommands;
            set => _shellCommands = value;
        }

        public ViewerState? State
        {
            get => _state;
            set => _state = value;
        }

        /// <summary>
        /// When no state is set, this falls back to LeftToRight. Only the single-page handler uses
        /// it, so switching to single page keeps the current direction, while the spread and
        /// continuous handlers fix their own direction.
        /// </summary>
        private ReadingDirection CurrentDirection => _state?.Status.Direction ?? ReadingDirection.LeftToRight;

        private void OnPreviousPage(object sender, RoutedEventArgs e) => _commands?.GoToPreviousPage();

        private void OnNextPage(object sender, RoutedEventArgs e) => _commands?.GoToNextPage();

        private void OnSinglePage(object sender, RoutedEventArgs e) => _commands?.SetViewMode(ViewModeKind.Single, CurrentDirection);

        private void OnSpread(object sender, RoutedEventArgs e) =>
            _commands?.SetViewMode(ViewModeKind.Spread, ReadingDirection.LeftToRight);

        private void OnSpreadRightToLeft(object sender, RoutedEventArgs e) =>
            _commands?.SetViewMode(ViewModeKind.Spread, ReadingDirection.RightToLeft);

        /// <summary>
        /// Continuous mode always pairs Webtoon with TopToBottom, whatever direction was active
        /// before.
        /// </summary>
        private void OnContinuous(object sender, RoutedEventArgs e) =>
            _commands?.SetViewMode(ViewModeKind.Webtoon, ReadingDirection.TopToBottom);

        private void OnFitWindow(object sender, RoutedEventArgs e) => _commands?.SetFitMode(FitMode.FitScreen);

        private void OnFitWidth(object sender, RoutedEventArgs e) => _commands?.SetFitMode(FitMode.FitWidth);

        private void OnFitHeight(object sender, RoutedEventArgs e) => _commands?.SetFitMode(FitMode.FitHeight);

        private void OnOriginalSize(object sender, RoutedEventArgs e) => _commands?.SetFitMode(FitMode.Original);

        private void OnFillWindow(object sender, RoutedEventArgs e) => _commands?.SetFitMode(FitMode.FillWindow);

        private void OnRotateClockwise(object sender, RoutedEventArgs e) => _commands?.RotateClockwise();

        private void OnRotateCounterClockwise(object sender, RoutedEventArgs e) => _commands?.RotateCounterClockwise();

        private void OnRotateHalfTurn(object sender, RoutedEventArgs e) => _commands?.RotateHalfTurn();

        private void OnFullScreen(object sender, RoutedEventArgs e) => _commands?.ToggleFullScreen();

        private void OnCopyFolderPath(object sender, RoutedEventArgs e) => _shellCommands?.CopyBookFolderPath();

        private void OnCopyFileName(object sender, RoutedEventArgs e) => _shellCommands?.CopyBookFileName();

        private void OnCopyFullPath(object sender, RoutedEventArgs e) => _shellCommands?.CopyBookFullPath();

        private void OnCopyCurrentImage(object sender, RoutedEventArgs e) => _shellCommands?.CopyCurrentImage();

        private void OnUpscaleCurrentPage(object sender, RoutedEventArgs e) => _shellCommands?.UpscaleCurrentPage();

        private void OnRemoveCurrentPage(object sender, RoutedEventArgs e) => _shellCommands?.RemoveCurrentPage();

        private void OnImageQuality(object sender, RoutedEventArgs e) => _shellCommands?.ShowImageQuality();

        private void OnSettings(object sender, RoutedEventArgs e) => _shellCommands?.ShowSettings();

        private void OnApplyUpscaleResult(object sender, RoutedEventArgs e) => _shellCommands?.ApplyUpscaleResult();

        private void OnSaveUpscaleResultAs(object sender, RoutedEventArgs e) => _shellCommands?.SaveUpscaleResultAs();

        private void OnCancelUpscaleComparison(object sender, RoutedEventArgs e) => _shellCommands?.CancelUpscaleComparison();

        private void OnRecompress(object sender, RoutedEventArgs e) => _shellCommands?.RecompressRaster();

        private void OnQueueRecompress(object sender, RoutedEventArgs e) => _shellCommands?.QueueRecompress();

        private void OnCopyCoordinate(object sender, RoutedEventArgs e) => _shellCommands?.CopyGeoCoordinate();

        /// <summary>
        /// All three map handlers call the same shell method and differ only in the GeoMapService
        /// value they pass.
        /// </summary>
        private void OnOpenGoogleMap(object sender, RoutedEventArgs e) => _shellCommands?.OpenGeoInMap(GeoMapService.Google);

        private void OnOpenNaverMap(object sender, RoutedEventArgs e) => _shellCommands?.OpenGeoInMap(GeoMapService.Naver);

        private void OnOpenKakaoMap(object sender, RoutedEventArgs e) => _shellCommands?.OpenGeoInMap(GeoMapService.Kakao);

        private void OnOpening(object sender, object e)
        {
            // The field is read once into a local so that every check below uses the same state
            // object, even if State is reassigned during the refresh.
            ViewerState? state = _state;

            PreviousPageItem.IsEnabled = state?.CanGoPreviousPage ?? false;
            NextPageItem.IsEnabled = state?.CanGoNextPage ?? false;

            SinglePageItem.IsChecked = state?.IsSinglePage ?? false;
            SpreadItem.IsChecked = state?.IsSpread ?? false;
            SpreadRightToLeftItem.IsChecked = state?.IsSpreadRightToLeft ?? false;
            ContinuousItem.IsChecked = state?.IsContinuous ?? false;

            FitWindowItem.IsChecked = state?.IsFitWindow ?? false;
            FitWidthItem.IsChecked = state?.IsFitWidth ?? false;
            FitHeightItem.IsChecked = state?.IsFitHeight ?? false;
            OriginalSizeItem.IsChecked = state?.IsOriginalSize ?? false;
            // FillWindow is compared against Status.Fit rather than read from a flag. With a null
            // state the lifted comparison gives false, matching the ?? false defaults above.
            FillWindowItem.IsChecked = state?.Status.Fit == FitMode.FillWindow;

            FullScreenItem.IsChecked = state?.IsFullScreen ?? false;

            ApplyCapabilities(state);

            // Book-level items need both a shell sink and open content. For example, a shell sink
            // with nothing open still leaves the copy and upscale items disabled.
            bool shellAttached = _shellCommands is not null && (state?.HasContent ?? false);
            CopyFolderPathItem.IsEnabled = shellAttached;
            CopyFileNameItem.IsEnabled = shellAttached;
            CopyFullPathItem.IsEnabled = shellAttached;
            CopyCurrentImageItem.IsEnabled = shellAttached;
            UpscaleCurrentPageItem.IsEnabled = shellAttached;
            // Page removal asks the shell directly and ignores HasContent. With a null shell it
            // stays disabled.
            RemoveCurrentPageItem.IsEnabled = _shellCommands?.CanRemoveCurrentPage ?? false;
            CurrentPageMenu.IsEnabled = shellAttached;
            // Image quality and settings need only the shell sink, not an open book.
            ImageQualityItem.IsEnabled = _shellCommands is not null;
            SettingsItem.IsEnabled = _shellCommands is not null;

            // The decision submenu and its separator are collapsed rather than disabled, so they
            // take no space unless an upscale comparison is pending.
            bool hasUpscaleResult = _shellCommands?.HasUpscaleComparison ?? false;
            UpscaleDecisionSeparator.Visibility = hasUpscaleResult ? Visibility.Visible : Visibility.Collapsed;
            UpscaleDecisionMenu.Visibility = hasUpscaleResult ? Visibility.Visible : Visibility.Collapsed;

            // The coordinate section is refreshed last and depends only on the shell sink, not on
            // the state snapshot.
            ApplyCoordinate();
        }

        /// <summary>회전·여러 쪽 보기·재압축 항목의 막힘 사유를 반영한다. 사유가 있으면 항목을 비활성화하고
        /// 라벨에 사유를 함께 보여준다. 상태가 없을 때(재압축은 셸 명령이 없을 때도) "열린 파일이 없습니다"를 사유로 쓴다.</summary>
        private void ApplyCapabilities(ViewerState? state)
        {
            // A null state is treated as nothing open. The menu is disabled and its label shows
            // that reason through Describe, built from the stored base label.
            string? rotateBlocked = state is null ? ViewerCapability.NothingOpen : state.RotateBlockedReason;
            RotateMenu.IsEnabled = rotateBlocked is null;
            RotateMenu.Text = ViewerCapability.Describe(_rotateMenuLabel, rotateBlocked);

            // A single reason governs all three multi-page items: both spread orders and
            // continuous. The single-page item is never disabled here.
            string? spreadBlocked = state is null ? ViewerCapability.NothingOpen : state.MultiPageBlockedReason;
            bool spreadEnabled = spreadBlocked is null;
            SpreadItem.IsEnabled = spreadEnabled;
            SpreadRightToLeftItem.IsEnabled = spreadEnabled;
            ContinuousItem.IsEnabled = spreadEnabled;
            SpreadItem.Text = ViewerCapability.Describe(_spreadLabel, spreadBlocked);
            SpreadRightToLeftItem.Text = ViewerCapability.Describe(_spreadRightToLeftLabel, spreadBlocked);
            ContinuousItem.Text = ViewerCapability.Describe(_continuousLabel, spreadBlocked);

            // Recompression also needs the shell sink, because both of its items call it. A
            // missing sink reports the same nothing-open reason as a missing state.
            string? blocked = state is null || _shellCommands is null
                ? ViewerCapability.NothingOpen
                : state.RecompressBlockedReason;
            RecompressItem.IsEnabled = blocked is null;
            RecompressItem.Text = ViewerCapability.Describe(_recompressLabel, blocked);
            QueueRecompressItem.IsEnabled = blocked is null;
            QueueRecompressItem.Text = ViewerCapability.Describe(_queueRecompressLabel, blocked);
        }

        /// <summary>표시 중인 이미지에 좌표 설명이 있을 때만 좌표 항목과 구분선을 노출하고, 지도에서 열 수 있을 때만
        /// 좌표 복사와 지도 열기 하위 메뉴를 사용할 수 있게 한다. shellCommands가 없으면 섹션은 숨겨진다.</summary>
        private void ApplyCoordinate()
        {
            // Starting at false is required. When _shellCommands is null the null-conditional call
            // is skipped, the out argument is never written, and the map submenu must stay hidden.
            bool canOpenInMap = false;
            // A null text means the shown image has no coordinate line and hides the whole
            // section. The out value separately decides whether the map actions apply.
            string? text = _shellCommands?.DescribeCoordinateLine(out canOpenInMap);

            Visibility section = text is null ? Visibility.Collapsed : Visibility.Visible;
            // When text is null the item is collapsed anyway; the empty string just avoids keeping
            // a stale line from an earlier opening.
            CopyCoordinateItem.Text = text ?? string.Empty;
            // Copying is enabled by canOpenInMap, not by the presence of text. If a line is shown
            // but cannot be opened in a map, it appears disabled and the map submenu is collapsed.
            CopyCoordinateItem.IsEnabled = canOpenInMap;
            GeoSeparator.Visibility = section;
            CopyCoordinateItem.Visibility = section;
            // The map submenu follows the section visibility only when a map can be opened;
            // otherwise it stays collapsed even while the coordinate line is visible.
            OpenInMapItem.Visibility = canOpenInMap ? section : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs once from the constructor and pairs each menu item with its input command for the
        /// shortcut display. Items not listed here, such as fill window and the shell items other
        /// than copy image and queue recompress, get no shortcut text.
        /// </summary>
        private void ApplyShortcutText()
        {
            MenuShortcutText.Apply(PreviousPageItem, InputCommand.PreviousPage);
            MenuShortcutText.Apply(NextPageItem, InputCommand.NextPage);
            MenuShortcutText.Apply(CopyCurrentImageItem, InputCommand.CopyCurrentImage);
            MenuShortcutText.Apply(QueueRecompressItem, InputCommand.QueueRecompress);
            MenuShortcutText.Apply(SinglePageItem, InputCommand.ViewSingle);
            MenuShortcutText.Apply(SpreadItem, InputCommand.ViewSpread);
            MenuShortcutText.Apply(SpreadRightToLeftItem, InputCommand.ViewSpreadRightToLeft);
            MenuShortcutText.Apply(ContinuousItem, InputCommand.ViewContinuous);
            MenuShortcutText.Apply(FitWindowItem, InputCommand.FitWindow);
            MenuShortcutText.Apply(FitWidthItem, InputCommand.FitWidth);
            MenuShortcutText.Apply(FitHeightItem, InputCommand.FitHeight);
            MenuShortcutText.Apply(OriginalSizeItem, InputCommand.OriginalSize);
            MenuShortcutText.Apply(RotateClockwiseItem, InputCommand.RotateClockwise);
            MenuShortcutText.Apply(RotateCounterClockwiseItem, InputCommand.RotateCounterClockwise);
            MenuShortcutText.Apply(RotateHalfTurnItem, InputCommand.RotateHalfTurn);
            MenuShortcutText.Apply(FullScreenItem, InputCommand.ToggleFullscreen);
        }
    }
}
