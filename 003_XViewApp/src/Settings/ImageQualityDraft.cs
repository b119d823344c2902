using CommunityToolkit.Mvvm.ComponentModel;
using XView.App.Settings;
using XView.Render.Backend;
using XView.Render.Filters;

namespace XView.App.Settings;

/// <summary>
/// The settings window's working copy of the 이미지 (Pro) quality section: two
/// selector indexes, the two strengths, the safety line's megapixel stop and the
/// brightness factor. CommunityToolkit.Mvvm raises PropertyChanged off each of them,
/// so the summary lines follow the values as they change. Nothing reaches the
/// preferences until <see cref="ToPreferences"/> is called.
/// </summary>
public sealed class ImageQualityDraft : ObservableObject
{
    /// <summary>
    /// The four label and value tables are matched by position; reordering or extending one without
    /// the other mislabels a setting.
    /// </summary>
    private static readonly string[] FilterLabelList =
    [
        "끄기",
        "부드럽게",
        "선명하게",
        "부드럽게 + 선명하게",
    ];

    private static readonly ImageFilterLevel[] FilterValues =
    [
        ImageFilterLevel.None,
        ImageFilterLevel.Soften,
        ImageFilterLevel.Sharpen,
        ImageFilterLevel.SoftenSharpen,
    ];

    private static readonly string[] InterpolationLabelList =
    [
        "최근접 (Nearest, 픽셀 그대로)",
        "이중 선형 (Bilinear, 빠름)",
        "이중 삼차 (Bicubic, 고품질)",
        "고품질 삼차 (High-quality Cubic, 가장 느림)",
    ];

    private static readonly InterpolationQuality[] InterpolationValues =
    [
        InterpolationQuality.NearestNeighbor,
        InterpolationQuality.Linear,
        InterpolationQuality.Cubic,
        InterpolationQuality.HighQualityCubic,
    ];

    private int _filterIndex;
    private int _interpolationIndex;
    private double _softenAmount;
    private double _sharpenAmount;
    private double _maxSourceMegapixels;
    private double _brightness;

    public ImageQualityDraft(ImagePreferences image)
    {
        Load(image);
    }

    /// <summary>The computed-filter options, indexed with <see cref="FilterIndex"/>.</summary>
    public static IReadOnlyList<string> FilterLabels => FilterLabelList;

    /// <summary>The magnification options, indexed with <see cref="InterpolationIndex"/>.</summary>
    public static IReadOnlyList<string> InterpolationLabels => InterpolationLabelList;

    /// <summary>The slider floor shared by both effect filters.</summary>
    public static double AmountMinimum => 0.0;

    /// <summary>The soften slider ceiling.</summary>
    public static double SoftenAmountMaximum => FilterSettings.MaxSoftenAmount;

    /// <summary>The soften slider step.</summary>
    public static double SoftenAmountStep => 0.05;

    /// <summary>The sharpen slider ceiling.</summary>
    public static double SharpenAmountMaximum => FilterSettings.MaxSharpenAmount;

    /// <summary>The sharpen slider step.</summary>
    public static double SharpenAmountStep => 0.1;

    /// <summary>The threshold stop's lower bound — 0.25 MP.</summary>
    public static double ThresholdMinimum => 0.25;

    /// <summary>The threshold stop's upper bound — 8 MP.</summary>
    public static double ThresholdMaximum => 8.0;

    /// <summary>The threshold stop's step.</summary>
    public static double ThresholdStep => 0.25;

    /// <summary>The brightness slider floor: 40%.</summary>
    public static double BrightnessMinimum => 0.4f;

    /// <summary>The brightness slider ceiling: 160%.</summary>
    public static double BrightnessMaximum => 1.6f;

    /// <summary>The brightness slider step: 5%.</summary>
    public static double BrightnessStep => PageBrightness.StepSize;

    /// <summary>The zero-means-off index (0 끄기, 1 부드럽게, 2 선명하게, 3 둘 다).</summary>
    public int FilterIndex
    {
        get => _filterIndex;
        set
        {
            // The uint cast rejects negatives and values at or past the end in one comparison, so
            // an out-of-range index, such as the -1 a cleared selector sends, is silently ignored.
            if ((uint)value >= (uint)FilterValues.Length)
            {
                return;
            }

            // The derived flags read _filterIndex, so their change notices are raised only after
            // the field is stored.
            if (SetProperty(ref _filterIndex, value))
            {
                OnPropertyChanged(nameof(IsFilterOn));
                OnPropertyChanged(nameof(IsSoftenOn));
                OnPropertyChanged(nameof(IsSharpenOn));
            }
        }
    }

    /// <summary>True when the draft turns a computed filter on at all.</summary>
    public bool IsFilterOn => FilterValues[_filterIndex] != ImageFilterLevel.None;

    /// <summary>True when the draft's mode applies the 부드럽게 pass (Soften or
    /// SoftenSharpen), so its strength stop belongs in the dialog.</summary>
    public bool IsSoftenOn
    {
        get
        {
            // The index always stays within FilterValues, because the setter is the only writer
            // and rejects anything out of range.
            var level = FilterValues[_filterIndex];
            return level == ImageFilterLevel.Soften || level == ImageFilterLevel.SoftenSharpen;
        }
    }

    /// <summary>True when the draft's mode applies the 선명하게 pass (Sharpen or
    /// SoftenSharpen), so its strength stop belongs in the dialog.</summary>
    public bool IsSharpenOn
    {
        get
        {
            var level = FilterValues[_filterIndex];
            return level == ImageFilterLevel.Sharpen || level == ImageFilterLevel.SoftenSharpen;
        }
    }

    /// <summary>The magnification index (0 Nearest, 1 Bilinear, 2 Bicubic, 3 HQC).</summary>
    public int InterpolationIndex
    {
        get => _interpolationIndex;
        set
        {
            // Same one-comparison range guard as FilterIndex; an out-of-range index leaves the
            // current mode unchanged.
            if ((uint)value >= (uint)InterpolationValues.Length)
            {
                return;
            }

            SetProperty(ref _interpolationIndex, value);
        }
    }

    /// <summary>The in-progress 부드럽게 strength (a NaN value is ignored).</summary>
    public double SoftenAmount
    {
        get => _softenAmount;
        set
        {
            // NaN is dropped so it never reaches the readout text or the committed float; other
            // values, including ones outside the slider range, are stored as given.
            if (double.IsNaN(value))
            {
                return;
            }

            if (SetProperty(ref _softenAmount, value))
            {
                // The shared readout shows both strengths, so it is refreshed when either strength
                // changes.
                OnPropertyChanged(nameof(AmountText));
            }
        }
    }

    /// <summary>The in-progress 선명하게 strength; the slider floor (0) is the no-op nominal.</summary>
    public double SharpenAmount
    {
        get => _sharpenAmount;
        set
        {
            if (double.IsNaN(value))
            {
                return;
            }

            if (SetProperty(ref _sharpenAmount, value))
            {
                OnPropertyChanged(nameof(AmountText));
            }
        }
    }

    /// <summary>The safety line's megapixel stop in MP.</summary>
    public double MaxSourceMegapixels
    {
        get => _maxSourceMegapixels;
        set
        {
            // Only NaN is rejected; the 0.25 to 8 MP bounds are enforced by the slider, not here.
            if (double.IsNaN(value))
            {
                return;
            }

            // The safety line embeds this value, so it is refreshed alongside it.
            if (SetProperty(ref _maxSourceMegapixels, value))
            {
                OnPropertyChanged(nameof(ThresholdText));
            }
        }
    }

    /// <summary>
    /// The 밝기 factor — 1 is the image's own reading, the slider's middle stop, and
    /// the default.
    /// </summary>
    public double Brightness
    {
        get => _brightness;
        set
        {
            if (double.IsNaN(value))
            {
                return;
            }

            // Both the percentage readout and the adjusted flag depend on this value, so each one
            // gets its own change notice.
            if (SetProperty(ref _brightness, value))
            {
                OnPropertyChanged(nameof(BrightnessText));
                OnPropertyChanged(nameof(IsBrightnessAdjusted));
            }
        }
    }

    /// <summary>True when the factor differs from neutral, so the 100% stop does not
    /// read as an adjustment.</summary>
    public bool IsBrightnessAdjusted => !PageBrightness.Of((float)_brightness).IsNeutral;

    /// <summary>The always-visible line stating what the current strengths imply.</summary>
    public string AmountText =>
        $"부드럽게 {_softenAmount:F2} · 선명하게 {_sharpenAmount:F1} — 0 이면 그 패스는 걸리지 않습니다.";

    /// <summary>The safety line: which sources the filter applies to.</summary>
    public string ThresholdText =>
        $"{_maxSourceMegapixels:F2}MP 이하의 원본에만 겁니다. 보통 스캔본은 3~6MP 라 기본값에서는 필터를 만나지 않습니다.";

    /// <summary>The readout beside the 밝기 slider — the exact factor the viewer applies.</summary>
    public string BrightnessText =>
        $"{_brightness * 100.0:F0}% — 100% 가 원본 그대로입니다. 모니터가 아니라 그려지는 그림만 바뀝니다.";

    /// <summary>Back to the neutral factor — the 100% stop, where
    /// <see cref="IsBrightnessAdjusted"/> reads false again.</summary>
    public void ResetBrightness() => Brightness = 1.0;

    /// <summary>Fills the draft from the current preferences (also the reset target).</summary>
    public void Load(ImagePreferences image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // A stored level that is not in the table gives IndexOf -1, which Math.Max turns into
        // index 0 (Off), so the setter never drops it.
        FilterIndex = Math.Max(0, Array.IndexOf(FilterValues, image.FilterLevel));
        // An unknown interpolation falls back to index 0 (Nearest) in the same way.
        InterpolationIndex = Math.Max(0, Array.IndexOf(InterpolationValues, image.Interpolation));
        // Only the effective strengths are loaded, so the sliders start from what is actually
        // applied.
        SoftenAmount = image.EffectiveSoftenAmount;
        SharpenAmount = image.EffectiveSharpenAmount;
        MaxSourceMegapixels = image.MaxSourceMegapixels;
        Brightness = image.Brightness;
    }

    /// <summary>The preferences this draft commits: the editor values written over
    /// the source preferences, whose other state is carried unchanged.</summary>
    public ImagePreferences ToPreferences(ImagePreferences source)
    {
        // A source that is missing throws, so a commit never builds preferences from nothing.
        ArgumentNullException.ThrowIfNull(source);
        // The with-expression replaces only the six editor fields; every other preference is
        // carried over from source. The doubles are narrowed back to float, so a brightness of
        // 1.05 is stored as the nearest float.
        return source with
        {
            FilterLevel = FilterValues[_filterIndex],
            Interpolation = InterpolationValues[_interpolationIndex],
            SoftenAmount = (float)_softenAmount,
            SharpenAmount = (float)_sharpenAmount,
            MaxSourceMegapixels = (float)_maxSourceMegapixels,
            Brightness = (float)_brightness,
        };
    }
}
