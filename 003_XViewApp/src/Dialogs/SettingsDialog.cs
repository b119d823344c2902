using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Documents;
using System;
using System.Collections.Generic;
using XView.App.Settings;

namespace XView.App.Dialogs;

/// <summary>
/// 설정 대화 상자입니다. 보기·성능·정리함·시작·번역·단축키 탭으로 나뉘며,
/// 저장을 누르면 편집한 값을 결과로 돌려줍니다.
/// </summary>
public sealed partial class SettingsDialog : ContentDialog
{
    private readonly SettingsDraft _draft;
    private readonly nint _windowHandle;

    /// <summary>
    /// 설정 대화 상자를 만듭니다. 현재 설정은 Draft로 복사되며, 원본 설정은 바뀌지 않습니다.
    /// </summary>
    /// <param name="settings">적용할 현재 설정</param>
    /// <param name="pending">다음 실행에서 바뀔 값</param>
    /// <param name="windowHandle">폴더 선택 대화 상자가 붙을 창 핸들</param>
    /// <param name="upscaleDirectoriesInUse">업스케일 작업에 쓰이고 있는 폴더</param>
    /// <param name="translateApiKey">저장된 번역 API 키</param>
    public SettingsDialog(
        AppSettings settings,
        PendingSettings pending,
        nint windowHandle,
        IReadOnlyCollection<string>? upscaleDirectoriesInUse = null,
        string? translateApiKey = null)
    {
        // The draft takes its own copy of the values. The window handle is kept only for parenting
        // the folder picker.
        _draft = new SettingsDraft(settings, pending, upscaleDirectoriesInUse, translateApiKey);
        _windowHandle = windowHandle;
        InitializeComponent();

        // The refresh starts once the dialog is loaded and is not awaited, so the temp-file text
        // fills in later without holding up the dialog.
        Loaded += (_, _) => _ = _draft.Performance.RefreshUpscaleTempAsync();

        // This must run after InitializeComponent, because the section fields are null before it.
        // At this point only the tab marked IsSelected in XAML (View) stays visible.
        ShowSelectedSection();
    }

    /// <summary>선택된 값을 담은 편집 중 상태입니다.</summary>
    public SettingsDraft Draft => _draft;

    /// <summary>
    /// 설정 대화 상자를 모달로 표시합니다.
    /// </summary>
    /// <param name="xamlRoot">부모 XamlRoot</param>
    /// <param name="windowHandle">폴더 선택 대화 상자가 붙을 창 핸들</param>
    /// <param name="settings">적용할 현재 설정</param>
    /// <param name="pending">다음 실행에서 바뀔 값</param>
    /// <param name="upscaleDirectoriesInUse">업스케일 작업에 쓰이고 있는 폴더</param>
    /// <param name="translateApiKey">저장된 번역 API 키</param>
    /// <returns>저장이면 선택 결과, 취소이면 null</returns>
    public static async System.Threading.Tasks.Task<SettingsDialogResult?> EditAsync(
        XamlRoot xamlRoot,
        nint windowHandle,
        AppSettings settings,
        PendingSettings pending,
        IReadOnlyCollection<string>? upscaleDirectoriesInUse = null,
        string? translateApiKey = null)
    {
        // This check runs before the dialog is built, so a null root never creates a dialog.
        ArgumentNullException.ThrowIfNull(xamlRoot);

        var dialog = new SettingsDialog(
            settings, pending, windowHandle, upscaleDirectoriesInUse, translateApiKey)
        {
            XamlRoot = xamlRoot,
        };
        // Only the Primary (Save) button produces a result. Cancel, Escape or any other close
        // returns null and throws the draft away, so the passed settings are never touched.
        return await ModalDialog.ShowModalAsync(dialog) == ContentDialogResult.Primary
            ? dialog.Draft.ToResult()
            : null;
    }

    /// <summary>
    /// 문장이 비어 있지 않을 때만 보이게 한다.
    /// </summary>
    public static Visibility VisibleIfAny(string? text) =>
        string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    private void OnSectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args) =>
        ShowSelectedSection();

    /// <summary>
    /// 선택된 탭의 구획만 보이게 한다.
    /// </summary>
    private void ShowSelectedSection()
    {
        // If no tab is selected, the cast gives null and every section collapses.
        var selected = Sections.SelectedItem as SelectorBarItem;
        ViewSection.Visibility = OnlyWhenChosen(selected, ViewTab);
        PerformanceSection.Visibility = OnlyWhenChosen(selected, PerformanceTab);
        FilingSection.Visibility = OnlyWhenChosen(selected, FilingTab);
        StartupSection.Visibility = OnlyWhenChosen(selected, StartupTab);
        TranslateSection.Visibility = OnlyWhenChosen(selected, TranslateTab);
        ShortcutSection.Visibility = OnlyWhenChosen(selected, ShortcutTab);
    }

    /// <summary>
    /// Tabs are compared by reference, so each tab must be the same named element as in XAML.
    /// </summary>
    private static Visibility OnlyWhenChosen(SelectorBarItem? selected, SelectorBarItem tab) =>
        ReferenceEquals(selected, tab) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The task is not awaited. Picker errors end up in UpscaleWorkRootNotice.
    /// </summary>
    private void OnBrowseUpscaleWorkRootClick(object sender, RoutedEventArgs e) =>
        BrowseUpscaleWorkRootAsync();

    private void OnDeleteUpscaleTempClick(object sender, RoutedEventArgs e) =>
        _draft.Performance.DeleteUpscaleTempAsync();

    private async System.Threading.Tasks.Task BrowseUpscaleWorkRootAsync()
    {
        try
        {
            // The pattern is null when the user cancels the picker, which leaves the folder and
            // notice as they were.
            if (await FolderPrompt.PickFolderAsync(_windowHandle) is { } picked)
            {
                _draft.Performance.UpscaleWorkRoot = picked;
                // A successful pick clears the message left by an earlier failed pick.
                _draft.Performance.UpscaleWorkRootNotice = string.Empty;
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
            or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            // 안내 문장만 남기고 폴더는 바꾸지 않는다.
            _draft.Performance.UpscaleWorkRootNotice = "폴더를 고르지 못했습니다: " + ex.Message;
        }
    }


    private void OnBrowseSlotClick(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its own slot as DataContext, so a pick only changes that row.
        if (sender is FrameworkElement { DataContext: FilingSlotDraft slot })
        {
            // The task is not awaited. Failures are written to the slot's notice inside the
            // method.
            BrowseSlotAsync(slot);
        }
    }

    /// <summary>특정 정리함 칸의 정리 폴더를 폴더 선택 대화 상자로 고릅니다.</summary>
    private async System.Threading.Tasks.Task BrowseSlotAsync(FilingSlotDraft slot)
    {
        try
        {
            if (await FolderPrompt.PickFolderAsync(_windowHandle) is { } picked)
            {
                slot.Folder = picked;
            }
        }
        catch (Exception exception) when (
            exception is System.Runtime.InteropServices.COMException
                or InvalidOperationException
                or UnauthorizedAccessException
                or ArgumentException)
        {
            slot.Notice = "폴더를 고르지 못했습니다: " + exception.Message;
        }
    }
}
