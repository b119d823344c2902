namespace XView.App.Dialogs;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using XView.Native;
using XView.Core.Duplicates;
using XView.Core.Filing;

/// <summary>
/// Picks which duplicate archives to remove, grouped by content.
/// </summary>
/// <param name="result">What the sweep found.</param>
/// <param name="openBookName">
/// The book xview has open, or <see langword="null"/>. A group whose keeper
/// is that book marks the keeper as the open one.
/// </param>
/// <param name="volume">The volume its home is on.</param>
public sealed partial class DuplicateReviewDialog : ContentDialog {
    /// <summary>
    /// Read only where the dialog is built; SelectedRemovals and DeletePermanently do not consult
    /// it.
    /// </summary>
    private readonly RecycleBinVolume _volume;

    private readonly ObservableCollection<DuplicateReviewRow> _rows = [];

    /// <summary>
    /// Parallel to the removable rows in _rows, in the same order; keeper rows never appear here,
    /// so counting selections here can never pick a keeper.
    /// </summary>
    private readonly List<Candidate> _candidates = [];

    public DuplicateReviewDialog(
        DuplicateScanResult result,
        string? openBookName,
        RecycleBinVolume volume) {
        // Only result is checked; volume and openBookName may arrive as given, and openBookName
        // null just means no keeper is flagged as open.
        ArgumentNullException.ThrowIfNull(result);
        _volume = volume;

        // Rows are built before InitializeComponent so the list is complete when Rows.ItemsSource
        // is assigned below.
        Build(result, openBookName);

        this.InitializeComponent();

        Rows.ItemsSource = _rows;

        ScopeText.Text = $"검사한 폴더: {result.DirectoryPath}  "
                       + "(하위 폴더는 보지 않았습니다)";
        SummaryText.Text = Summary(result);
        // Sets the button text and enabled state from the initial selections, so the dialog opens
        // consistent even when rows start selected.
        UpdatePrimaryButton();
    }

    /// <summary>
    /// Whether the removal should remove permanently instead of going to
    /// the Recycle Bin.
    /// </summary>
    public bool DeletePermanently => PermanentCheck.IsChecked ?? false;

    /// <summary>
    /// The archives the reader left selected, each with the name of its keeper.
    /// </summary>
    public IReadOnlyList<DuplicateRemoval> SelectedRemovals() {
        // One entry per candidate, not per file name: the same name can recur
        // elsewhere in the folder with a different body, and naming that one
        // too would remove it.
        var picked = new List<DuplicateRemoval>(_candidates.Count);
        for (var index = 0; index < _candidates.Count; index++) {
            if (_candidates[index].Row.IsSelected) {
                picked.Add(
                    new DuplicateRemoval(
                        _candidates[index].KeepName,
                        _candidates[index].Row.FileName));
            }
        }

        return picked;
    }

    private void Build(DuplicateScanResult result, string? openBookName) {
        for (var groupIndex = 0; groupIndex < result.Groups.Count; groupIndex++) {
            var group = result.Groups[groupIndex];
            var header = GroupHeader(groupIndex + 1, group);

            // Compared ignoring case because Windows file names are case-insensitive; a
            // differently cased open name still marks the keeper.
            var holdsOpenBook = openBookName is not null
                             && string.Equals(
                                    group.KeepName,
                                    openBookName,
                                    StringComparison.OrdinalIgnoreCase);

            _rows.Add(
                DuplicateReviewRow.Keeper(header, group.KeepName, holdsOpenBook));

            for (var fileIndex = 0; fileIndex < group.FileNames.Count; fileIndex++) {
                // The keeper gets its own row above, so skipping KeepIndex keeps it from ever
                // becoming a removable candidate.
                if (fileIndex == group.KeepIndex) {
                    continue;
                }

                // Only the keeper row carries the group header; removable rows pass an empty
                // label.
                var row = DuplicateReviewRow.Removable(
                    string.Empty,
                    group.FileNames[fileIndex]);
                _rows.Add(row);
                _candidates.Add(
                    new Candidate(row, group.KeepName, group.SizeBytes));
            }
        }
    }

    private static string GroupHeader(int ordinal, DuplicateGroup group) {
        var count = group.FileNames.Count;
        var each = ByteText.Describe(group.SizeBytes);

        return $"묶음 {ordinal} — 같은 내용 {count}개 · 하나당 {each}";
    }

    private static string Summary(DuplicateScanResult result) {
        var summary = $"아카이브 {result.FilesExamined}개 중 같은 내용이 "
                    + $"{result.Groups.Count}묶음 있습니다. "
                    + "묶음마다 하나는 반드시 남습니다. 모두 지우면 "
                    + $"{ByteText.Describe(result.ReclaimableBytes)} 를 되찾습니다.";

        // The unreadable count is added only when nonzero, so a clean sweep reads without it.
        if (result.FilesUnreadable != 0) {
            summary = $"{summary} 읽지 못한 파일 {result.FilesUnreadable}개는 "
                    + "검사에서 빠졌습니다.";
        }

        return summary;
    }

    private void OnRowToggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) {
        UpdatePrimaryButton();
    }

    private void OnPermanentToggled(
        object sender,
        Microsoft.UI.Xaml.RoutedEventArgs e) {
        UpdateModeNotice();
    }

    /// <summary>
    /// Recounts every candidate on each toggle; with zero picked the primary button is disabled, so
    /// the dialog can't confirm an empty removal.
    /// </summary>
    private void UpdatePrimaryButton() {
        var picked = 0;

        for (var index = 0; index < _candidates.Count; index++) {
            if (_candidates[index].Row.IsSelected) {
                picked++;
            }
        }

        PrimaryButtonText = $"고른 {picked}개 지우기";
        IsPrimaryButtonEnabled = picked > 0;
        UpdateModeNotice();
    }

    /// <summary>
    /// Says where the picked files go: erased outright, or into the Recycle Bin — and whether the
    /// bin can take them all, or will push out older items to make room.
    /// </summary>
    private void UpdateModeNotice() {
        if (DeletePermanently) {
            ModeNotice.Text = "고른 파일을 휴지통을 거치지 않고 지웁니다. 되돌릴 수 없습니다.";
            return;
        }

        long picked = 0;
        for (var index = 0; index < _candidates.Count; index++) {
            if (_candidates[index].Row.IsSelected) {
                picked += _candidates[index].SizeBytes;
            }
        }

        var check = RecycleBinCapacity.Evaluate(
            picked, _volume.MaxCapacityBytes, _volume.UsedBytes, _volume.RecyclingDisabled, _volume.VolumeRecycles);
        if (!check.CanRecycle) {
            ModeNotice.Text = RecycleText.Describe(in check)
                            + " 휴지통에 넣을 수 없는 파일은 지우지 않고 남겨 둡니다.";
            return;
        }

        ModeNotice.Text = RecycleBinCapacity.PlanEvictsOlderItems(
                picked, _volume.MaxCapacityBytes, _volume.UsedBytes, _volume.RecyclingDisabled, _volume.VolumeRecycles)
            ? RecycleText.Describe(in check)
            : "고른 파일은 휴지통으로 갑니다. 나중에 되살릴 수 있습니다.";
    }

    private sealed record Candidate(DuplicateReviewRow Row, string KeepName, long SizeBytes);
}
