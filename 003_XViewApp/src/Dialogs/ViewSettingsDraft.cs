/*
 * Holds editable copies of view preferences for the settings dialog. The constructor turns enum
 * values into combo-box indices. ToPreferences turns them back and copies the rest of the given
 * record unchanged. ModeIndex and DirectionIndex push their choice into each other so the view
 * mode and reading direction stay consistent. One checkbox row per archive and image kind reports
 * its changes here. FolderListKindsText is then rebuilt from those rows and the custom extension
 * text. Properties use ObservableObject change notification, and derived text properties are
 * raised alongside the values they depend on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using XView.Abstractions;
using XView.App.Settings;
using XView.Core.Library;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App.Dialogs;

/// 보기 설정 대화창의 입력값.
public sealed class ViewSettingsDraft : ObservableObject
{
    /// <summary>
    /// Labels and ModeValues are parallel by index. Indices 1 and 2 both map to Spread and differ
    /// only in the reading direction that goes with them.
    /// </summary>
    private static readonly string[] ModeLabelList = ["낱쪽", "두 쪽", "두 쪽 · 오른쪽부터", "연속 세로"];
    private static readonly ViewModeKind[] ModeValues =
    [
        ViewModeKind.Single,
        ViewModeKind.Spread,
        ViewModeKind.Spread,
        ViewModeKind.Webtoon
    ];

    /// <summary>
    /// Parallel to DirectionValues by index; ModeIndex relies on these positions (0 left-to-right,
    /// 1 right-to-left, 2 top-to-bottom).
    /// </summary>
    private static readonly string[] DirectionLabelList = ["왼쪽 → 오른쪽 (서양 만화)", "오른쪽 → 왼쪽 (일본 만화)", "위 → 아래 (웹툰)"];
    private static readonly ReadingDirection[] DirectionValues =
    [
        ReadingDirection.LeftToRight,
        ReadingDirection.RightToLeft,
        ReadingDirection.TopToBottom
    ];

    /// <summary>
    /// Parallel to FitValues by index; FitIndex selects from both.
    /// </summary>
    private static readonly string[] FitLabelList = ["창에 맞춤", "가로 맞춤", "세로 맞춤", "원본 크기 (1:1)", "창 채우기"];

    private static readonly FitMode[] FitValues =
    [
        FitMode.FitScreen,
        FitMode.FitWidth,
        FitMode.FitHeight,
        FitMode.Original,
        FitMode.FillWindow
    ];

    /// <summary>
    /// The three index fields index the parallel arrays above, and ToPreferences reads them
    /// directly as array indices.
    /// </summary>
    private int _modeIndex;
    private int _directionIndex;
    private int _fitIndex;
    private bool _shrinkOversizedOnly;
    private bool _minimizeOnEscape;
    private bool _showResourceMeter;
    private double _zoomStep;
    private double _pageRepeatVisibleSeconds;
    private double _folderListOpacity;
    private string _customExtensions;

    public ViewSettingsDraft(ViewPreferences view, bool shrinkOversizedOnly)
    {
        ArgumentNullException.ThrowIfNull(view);
        // Spread with RightToLeft maps to 2; any other direction with Spread maps to 1.
        _modeIndex = IndexOfMode(view.ViewMode, view.Direction);
        // Array.IndexOf returns -1 for a value not in the list, so an unlisted direction or fit
        // falls back to the first entry.
        _directionIndex = Math.Max(0, Array.IndexOf(DirectionValues, view.Direction));
        _fitIndex = Math.Max(0, Array.IndexOf(FitValues, view.Fit));
        _shrinkOversizedOnly = shrinkOversizedOnly;
        _minimizeOnEscape = view.MinimizeOnEscape;
        _showResourceMeter = view.ShowResourceMeter;
        _zoomStep = view.ZoomStep;
        _pageRepeatVisibleSeconds = view.PageRepeatVisibleSeconds;
        _folderListOpacity = view.FolderListOpacity;
        _customExtensions = view.FolderListCustomExtensions ?? string.Empty;

        // The saved unchecked and custom lists are parsed into the set of included extensions,
        // which decides each row's starting check state.
        FolderListExtensions included = FolderListExtensions.Parse(
            view.FolderListUncheckedExtensions, view.FolderListCustomExtensions);
        // KindRows also subscribes to every row, so ticking a kind refreshes the summary text.
        ArchiveKinds = KindRows(FolderListExtensions.ArchiveKinds, included);
        ImageKinds = KindRows(FolderListExtensions.ImageKinds, included);
    }

    public IReadOnlyList<FolderListKindDraft> ArchiveKinds { get; }
    public IReadOnlyList<FolderListKindDraft> ImageKinds { get; }

    public string CustomExtensions
    {
        get => _customExtensions;
        set
        {
            // Null is stored as empty text, and the summary is raised only when the value actually
            // changed.
            if (SetProperty(ref _customExtensions, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(FolderListKindsText));
            }
        }
    }

    /// 종류 체크와 자유 입력을 합친 목록을 그대로 적어 보여 준다.
    public string FolderListKindsText
    {
        get
        {
            // Rebuilt on every read from the current checks and custom text, so it never holds a
            // stale copy.
            FolderListExtensions list = FolderListExtensions.Parse(UncheckedExpression(), _customExtensions);
            return string.Create(CultureInfo.CurrentCulture,
                $"지금 목록에 담기는 종류 {list.Count}개: {list.Describe()}");
        }
    }

    public static IReadOnlyList<string> ModeLabels => ModeLabelList;
    public static IReadOnlyList<string> DirectionLabels => DirectionLabelList;
    public static IReadOnlyList<string> FitLabels => FitLabelList;

    public int ModeIndex
    {
        get => _modeIndex;
        set
        {
            // SetProperty returns false for an unchanged value, which is what stops ModeIndex and
            // DirectionIndex from setting each other forever.
            if (!SetProperty(ref _modeIndex, value))
            {
                return;
            }
            // 두 쪽·연속 세로 보기를 고르면 읽는 방향도 그 보기에 맞춘다.
            if (value is >= 1 and <= 3)
            {
                // Mode 1 sets direction 0, mode 2 sets direction 1, and mode 3 sets direction 2;
                // single-page mode (0) leaves the direction alone.
                DirectionIndex = value - 1;
            }
        }
    }

    public int DirectionIndex
    {
        get => _directionIndex;
        set
        {
            // Only the two spread modes let a direction change flow back. For example, ModeIndex =
            // 2 sets DirectionIndex = 1. The direction setter then sets ModeIndex = 2 again, which
            // is unchanged and stops.
            if (!SetProperty(ref _directionIndex, value) || _modeIndex is not 1 and not 2)
            {
                return;
            }
            // Direction 0 or 1 picks the matching spread entry, and direction 2 (top to bottom)
            // switches to continuous vertical.
            ModeIndex = value is 0 or 1 ? value + 1 : 3;
        }
    }

    public int FitIndex { get => _fitIndex; set => SetProperty(ref _fitIndex, value); }

    public bool ShrinkOversizedOnly
    {
        get => _shrinkOversizedOnly;
        set => SetProperty(ref _shrinkOversizedOnly, value);
    }

    public bool MinimizeOnEscape
    {
        get => _minimizeOnEscape;
        set => SetProperty(ref _minimizeOnEscape, value);
    }

    public bool ShowResourceMeter
    {
        get => _showResourceMeter;
        set => SetProperty(ref _showResourceMeter, value);
    }

    public double ZoomStep
    {
        get => _zoomStep;
        set
        {
            // NaN from the slider is ignored. Range limits are not enforced here; they are only
            // published through the minimum and maximum properties.
            if (double.IsNaN(value))
            {
                return;
            }
            if (SetProperty(ref _zoomStep, value))
            {
                OnPropertyChanged(nameof(ZoomStepText));
            }
        }
    }

    public static double ZoomStepMinimum => ViewPreferences.MinZoomStep;

    public static double ZoomStepMaximum => ViewPreferences.MaxZoomStep;

    /// <summary>
    /// Two decimals, for example 1.25 shows "×1.25".
    /// </summary>
    public string ZoomStepText => string.Create(CultureInfo.CurrentCulture, $"휠 한 칸에 ×{_zoomStep:F2}");

    public double PageRepeatVisibleSeconds
    {
        get => _pageRepeatVisibleSeconds;
        set
        {
            // NaN is dropped here too; the value is otherwise taken as given.
            if (!double.IsNaN(value))
            {
                SetProperty(ref _pageRepeatVisibleSeconds, value);
            }
        }
    }

    public static double PageRepeatVisibleSecondsMinimum => ViewPreferences.MinPageRepeatVisibleSeconds;

    public static double PageRepeatVisibleSecondsMaximum => ViewPreferences.MaxPageRepeatVisibleSeconds;

    public double FolderListOpacity
    {
        get => _folderListOpacity;
        set
        {
            if (double.IsNaN(value))
            {
                return;
            }
            if (SetProperty(ref _folderListOpacity, value))
            {
                OnPropertyChanged(nameof(FolderListOpacityText));
            }
        }
    }

    public static double FolderListOpacityMinimum => XView.App.Overlays.FolderListOpacity.Minimum;

    public static double FolderListOpacityMaximum => XView.App.Overlays.FolderListOpacity.Maximum;

    public static double FolderListOpacityStep => XView.App.Overlays.FolderListOpacity.Step;

    /// <summary>
    /// P0 shows a whole percent, for example 0.85 shows "85%".
    /// </summary>
    public string FolderListOpacityText => string.Create(CultureInfo.CurrentCulture,
        $"{_folderListOpacity:P0} — 낮출수록 뒤 페이지가 비쳐 보입니다. 파일 이름과 현재 책 표시는 이 값과 무관하게 또렷합니다.");

    public ViewPreferences ToPreferences(ViewPreferences source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The with-expression copies source and overrides only the listed members, so any
        // preference not listed keeps its incoming value.
        return source with
        {
            ViewMode = ModeValues[_modeIndex],
            Direction = DirectionValues[_directionIndex],
            Fit = FitValues[_fitIndex],
            MinimizeOnEscape = _minimizeOnEscape,
            ShowResourceMeter = _showResourceMeter,
            ZoomStep = _zoomStep,
            PageRepeatVisibleSeconds = _pageRepeatVisibleSeconds,
            FolderListOpacity = _folderListOpacity,
            FolderListUncheckedExtensions = UncheckedExpression(),
            FolderListCustomExtensions = _customExtensions
        };
    }

    /// <summary>
    /// Collects the extensions of every unchecked row, archives first and then images, joined with
    /// ';'. The result is the empty string when all rows are checked.
    /// </summary>
    private string UncheckedExpression()
    {
        var turnedOff = new List<string>();
        foreach (FolderListKindDraft row in ArchiveKinds)
        {
            AppendIfUnchecked(row, turnedOff);
        }
        foreach (FolderListKindDraft row in ImageKinds)
        {
            AppendIfUnchecked(row, turnedOff);
        }
        return string.Join(';', turnedOff);
    }

    private static void AppendIfUnchecked(FolderListKindDraft row, List<string> turnedOff)
    {
        if (!row.IsChecked)
        {
            // Unchecking a kind turns off all of its extensions at once.
            turnedOff.AddRange(row.Kind.Extensions);
        }
    }

    private FolderListKindDraft[] KindRows(IReadOnlyList<FolderListKind> kinds, FolderListExtensions current)
    {
        var rows = new FolderListKindDraft[kinds.Count];
        for (int index = 0; index < kinds.Count; index++)
        {
            rows[index] = new FolderListKindDraft(kinds[index], current);
            // Each row's change notification is forwarded as a change of FolderListKindsText.
            rows[index].PropertyChanged += OnKindRowChanged;
        }
        return rows;
    }

    private void OnKindRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(FolderListKindsText));
    }

    /// <summary>
    /// Inverse of ModeValues plus direction; any mode other than Spread or Webtoon falls back to
    /// single page (0).
    /// </summary>
    private static int IndexOfMode(ViewModeKind mode, ReadingDirection direction) => mode switch
    {
        ViewModeKind.Spread => direction == ReadingDirection.RightToLeft ? 2 : 1,
        ViewModeKind.Webtoon => 3,
        _ => 0
    };
}
