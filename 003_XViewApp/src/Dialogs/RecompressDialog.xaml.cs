using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using XView.Core.Raster;

namespace XView.App.Dialogs;

/// <summary>다시 담기 전에 품질 하나를 고르는 창.</summary>
/// <remarks>
/// 결과물과 원본이 잠시 함께 디스크에 놓이므로 같은 폴더에 결과물 크기의 1.2배가 남아 있는지
/// 품질을 바꿀 때마다 확인한다. 그렇지 않으면 마지막 단계에서
/// 디스크가 차서 결과물이 중간에 남을 수 있다.
/// </remarks>
public sealed partial class RecompressDialog : ContentDialog
{
    /// <summary>출력 파일을 쓰는 동안 필요한 디스크 여유를 예상 크기의 몇 배로 볼지.</summary>
    public const double RequiredFreeFactor = 1.2;

    private readonly RecompressPreview _preview;
    private readonly IReadOnlyDictionary<int, string> _destinations;
    private readonly long _freeBytes;
    private readonly int? _lastQuality;
    private readonly List<RecompressRow> _rows = new();
    private readonly List<int> _qualities = new();

    /// <param name="destinations">품질마다 이미 고른 대상 경로. 저장하지 않을 값은 뺀다.</param>
    /// <param name="freeBytes">결과물을 담을 같은 폴더의 빈 공간. 알 수 없으면 음수 — 그러면 확인하지 않는다.</param>
    /// <param name="lastQuality">지난번 같은 창에서 고른 품질. 처음 여는 것이면 <see langword="null"/>.</param>
    public RecompressDialog(
        RecompressPreview preview,
        string sourceName,
        IReadOnlyDictionary<int, string> destinations,
        long freeBytes,
        int? lastQuality)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(destinations);
        InitializeComponent();

        _preview = preview;
        _destinations = destinations;
        _freeBytes = freeBytes;
        _lastQuality = lastQuality;

        // _qualities keeps the same order as the rows, so the index it returns selects the
        // matching row.
        for (var i = 0; i < preview.Rows.Count; i++)
        {
            _rows.Add(new RecompressRow(preview.Rows[i], preview.SourceBytes, preview.HasAlpha));
            _qualities.Add(preview.Rows[i].Quality);
        }
        Rows.ItemsSource = _rows;

        DescribeScope(sourceName);
        DescribeNotes();

        // 줄일 품질을 아직 고르지 않았다 — 고를 때까지 누를 수 없게 둔다.
        IsPrimaryButtonEnabled = false;
        Loaded += OnLoaded;
    }

    /// <summary>사용자가 고른 품질 — 무손실이면 0. <see cref="SelectedDestination"/>가 가리키는 파일의 것이다.</summary>
    public int SelectedQuality { get; private set; }

    /// <summary>선택된 품질의 결과물 경로. 없으면 <see langword="null"/>.</summary>
    public string? SelectedDestination =>
        _destinations.TryGetValue(SelectedQuality, out var path) ? path : null;

    // ---- 표시 ----

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 아직 고른 줄이 없으면 지난번 품질의 줄을, 지난번이 없으면 첫 줄을 고른다.
        if (Rows.SelectedIndex < 0 && _rows.Count > 0)
            Rows.SelectedIndex = RecompressInitialRow.Index(_qualities, _lastQuality);
    }

    private void DescribeScope(string sourceName)
    {
        ScopeText.Text = string.Create(
            CultureInfo.CurrentCulture,
            $"{sourceName} · {_preview.Width:N0} × {_preview.Height:N0} · 레벨 {_preview.DirectoryCount}개 · "
            + $"타일 {_preview.TileCount:N0}장 · 지금 {ByteText.Describe(_preview.SourceBytes)}");
    }

    private void DescribeNotes()
    {
        const string basis =
            "크기는 파일 전체(오버뷰 포함) 예상이고, ± 는 표본이 계산한 95% 구간입니다. "
            + RecompressQualityWords.Basis;
        NotesText.Text = _preview.HasAlpha
            ? basis + " 손실 품질은 알파 채널을 남기지 못합니다 — 무손실만 남깁니다."
            : basis;
    }

    private void OnRowSelected(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection also disables the primary button, so the dialog can never be
        // accepted without a row.
        if (Rows.SelectedItem is not RecompressRow row)
        {
            IsPrimaryButtonEnabled = false;
            return;
        }

        // SelectedQuality is set before the disk check, so SelectedDestination follows the current
        // row even when saving is then disabled.
        SelectedQuality = row.Quality;
        ShowCrop(Rows.SelectedIndex, row);
        CheckDisk(row);
    }

    private void ShowCrop(int index, RecompressRow row)
    {
        ChosenCropLabel.Text = row.Label;

        var extent = _preview.CropExtent;
        var original = ToBitmap(_preview.CropOriginal, extent);
        // Crops are paired with rows by index, so an index outside the crop list gives no preview
        // rather than showing the wrong row's crop.
        var chosen = index >= 0 && index < _preview.Crops.Count ? ToBitmap(_preview.Crops[index], extent) : null;
        if (original is null || chosen is null)
        {
            PreviewPanel.Visibility = Visibility.Collapsed;
            PreviewNotice.Visibility = Visibility.Visible;
            PreviewNotice.Text = "이 파일에서는 미리보기 조각을 만들지 못했습니다. 아래 숫자만 보고 고르셔야 합니다.";
            return;
        }

        PreviewPanel.Visibility = Visibility.Visible;
        PreviewNotice.Visibility = Visibility.Collapsed;

        // 실제 픽셀보다 커 보이지 않도록 배율에 맞춰 그린다.
        var scale = XamlRoot?.RasterizationScale ?? 1d;
        // Divides by the rasterization scale so that one crop pixel maps to one physical pixel. At
        // 150% scaling a 300-pixel crop is drawn 200 DIPs wide. A scale of zero or less is treated
        // as 1 to avoid dividing by it.
        var side = extent / (scale <= 0d ? 1d : scale);
        OriginalCrop.Source = original;
        OriginalCrop.Width = side;
        OriginalCrop.Height = side;
        ChosenCrop.Source = chosen;
        ChosenCrop.Width = side;
        ChosenCrop.Height = side;
    }

    /// <summary>고른 품질의 결과물이 들어갈 여유가 있는지 확인한다.</summary>
    private void CheckDisk(RecompressRow row)
    {
        // With no output path for this quality there is nowhere to write, so saving stays disabled
        // whatever the disk space.
        if (!_destinations.TryGetValue(row.Quality, out _))
        {
            IsPrimaryButtonEnabled = false;
            DiskNotice.Visibility = Visibility.Visible;
            DiskNotice.Text = "같은 폴더에 빈 이름을 찾지 못했습니다. 결과 파일을 정리한 뒤 다시 시도하세요.";
            return;
        }

        // Needed space is the upper estimate times the working-space factor times 1.2. For
        // example, an estimate of 100 MB with a factor of 1 needs 120 MB free. A quality with no
        // row gives an estimate of 0, so the check always passes for it.
        var needed = (long)(FindEstimate(row.Quality) * _preview.WorkingSpaceFactor * RequiredFreeFactor);
        // A negative free-space value means the size is unknown, so the check is skipped and the
        // button stays enabled.
        if (_freeBytes >= 0 && _freeBytes < needed)
        {
            IsPrimaryButtonEnabled = false;
            DiskNotice.Visibility = Visibility.Visible;
            DiskNotice.Text = string.Create(
                CultureInfo.CurrentCulture,
                $"디스크 여유가 모자랍니다. 필요 {ByteText.Describe(needed)} · 남음 {ByteText.Describe(_freeBytes)}");
            return;
        }

        IsPrimaryButtonEnabled = true;
        DiskNotice.Visibility = Visibility.Collapsed;
    }

    /// <summary>넉넉히 본 예상 크기. 여유를 재는 기준이라 구간의 위쪽을 쓴다. 그 품질이 없으면 0.</summary>
    private long FindEstimate(int quality)
    {
        for (var i = 0; i < _preview.Rows.Count; i++)
            if (_preview.Rows[i].Quality == quality)
                return _preview.Rows[i].Bytes + _preview.Rows[i].HalfWidth;
        return 0L;
    }

    /// <summary>RGB24 자른 조각에서 불투명한 정사각 비트맵을 만든다. 조각이 모자라면 <see langword="null"/>.</summary>
    private static WriteableBitmap? ToBitmap(byte[] rgb, int extent)
    {
        // Returns null when the crop holds fewer than extent × extent × 3 bytes, so a short buffer
        // never reads past its end. The caller then hides the preview panel and shows the notice
        // instead.
        if (extent <= 0 || rgb.Length < extent * extent * 3)
            return null;

        var bitmap = new WriteableBitmap(extent, extent);
        var pixelCount = extent * extent;
        var bgra = new byte[pixelCount * 4];
        // Repacks each RGB24 pixel as BGRA with alpha fixed at 255: the pixel at index i reads
        // rgb[3i..3i+2] and writes bgra[4i..4i+3]. For extent 256 that is 65,536 pixels, 196,608
        // bytes in and 262,144 bytes out.
        for (int pixel = 0, source = 0, target = 0; pixel < pixelCount; pixel++, source += 3, target += 4)
        {
            bgra[target] = rgb[source + 2];
            bgra[target + 1] = rgb[source + 1];
            bgra[target + 2] = rgb[source];
            bgra[target + 3] = 255;
        }

        using (var stream = bitmap.PixelBuffer.AsStream())
            stream.Write(bgra, 0, bgra.Length);
        bitmap.Invalidate();
        return bitmap;
    }
}

/// <summary>
/// 결과 파일의 이름을 고른다. 입력 파일을 덮지 않고 아직 없는 이름만 돌려준다.
/// </summary>
internal static class RecompressNaming
{
    /// <summary>빈 이름을 몇 번까지 찾을지.</summary>
    private const int MaxAttempts = 99;

    /// <summary>결과물의 확장자.</summary>
    private const string Extension = ".tif";

    /// <summary>품질에 붙일 부분.</summary>
    public static string Suffix(int quality) =>
        quality == 0 ? "_lossless" : string.Create(CultureInfo.InvariantCulture, $"_q{quality}");

    /// <summary>
    /// 입력 파일과 겹치지 않음이 확인된 이름 중 하나. 겹치지 않는 이름을 찾지 못하면 <see langword="null"/>.
    /// </summary>
    /// <param name="exists">경로가 이미 있는지 묻는 판별.</param>
    public static string? Choose(string sourcePath, int quality, Func<string, bool> exists)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourcePath);
        ArgumentNullException.ThrowIfNull(exists);

        var directory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        var baseName = Path.GetFileNameWithoutExtension(sourcePath) + Suffix(quality);
        var sourceFull = Path.GetFullPath(sourcePath);

        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            // The first attempt uses the bare name; later attempts add " (2)" through " (99)".
            // After 99 taken names the method returns null, and the dialog then disables saving.
            var file = attempt == 1
                ? baseName + Extension
                : string.Create(CultureInfo.InvariantCulture, $"{baseName} ({attempt}){Extension}");
            var candidate = Path.Combine(directory, file);
            // Skips any name that resolves to the input file, comparing without regard to case.
            // This way the output can never overwrite the source, even when no file is reported at
            // that path.
            if (string.Equals(Path.GetFullPath(candidate), sourceFull, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!exists(candidate))
                return candidate;
        }

        return null;
    }
}

/// <summary>
/// PSNR에 붙이는 화질 설명과 그 근거 문장.
/// </summary>
internal static class RecompressQualityWords
{
    /// <summary>화질 설명의 근거 — 보이는 곳마다 따로 적어 두면 어긋나므로 여기 하나만 둔다.</summary>
    internal const string Basis = "화질 설명은 PSNR 기준의 대략적인 안내입니다. 실제 판단은 아래 1:1 조각으로 하십시오.";

    /// <summary>PSNR(dB)로 말을 붙인다. 값이 유한하지 않으면 빈 문자열.</summary>
    internal static string Describe(double psnr)
    {
        // NaN and infinite PSNR values, including infinity for an identical result, give an empty
        // string.
        if (double.IsFinite(psnr) is false)
            return string.Empty;

        // Bands are ordered from the highest floor down, and the first floor at or below the PSNR
        // wins. For example, 35 dB falls in the 34 band. The final negative-infinity floor catches
        // every finite value below 28.
        foreach (var (floor, words) in Bands)
            if (psnr >= floor)
                return words;
        return string.Empty;
    }

    /// <summary>기준과 문장. dB가 클수록 원본에 가깝다.</summary>
    private static readonly (double Floor, string Words)[] Bands =
    {
        (40d, "원본과 거의 같습니다"),
        (37d, "차이를 찾기 어렵습니다"),
        (34d, "자세히 보면 차이가 보입니다"),
        (31d, "평평한 면이 얼룩집니다"),
        (28d, "가장자리가 뭉개집니다"),
        (double.NegativeInfinity, "눈에 띄게 뭉개집니다"),
    };
}

/// <summary>
/// 창을 열 때 고르는 첫 줄. 지난번에 고른 품질이 목록에 있으면 그대로 따르고,
/// 없으면 맨 앞 줄을 택한다.
/// </summary>
internal static class RecompressInitialRow
{
    /// <returns>품질이 하나도 없으면 -1.</returns>
    public static int Index(IReadOnlyList<int> qualities, int? lastQuality)
    {
        ArgumentNullException.ThrowIfNull(qualities);
        if (qualities.Count == 0)
            return -1;

        // The remembered quality is used only if it is still among the listed qualities; otherwise
        // the first row is chosen.
        if (lastQuality is { } wanted)
            for (var i = 0; i < qualities.Count; i++)
                if (qualities[i] == wanted)
                    return i;

        return 0;
    }
}

/// <summary>
/// 목록의 품질 줄 하나.
/// </summary>
public sealed partial class RecompressRow
{
    private readonly XView.Core.Raster.RecompressEstimate _estimate;

    internal RecompressRow(in XView.Core.Raster.RecompressEstimate estimate, long sourceBytes, bool hasAlpha)
    {
        _estimate = estimate;
        SourceBytes = sourceBytes;
        HasAlpha = hasAlpha;
    }

    /// <summary>원본 파일 크기.</summary>
    public long SourceBytes { get; }

    /// <summary>원본에 알파 채널이 있는가.</summary>
    public bool HasAlpha { get; }

    /// <summary>선택 상태.</summary>
    public bool IsSelected { get; set; }

    /// <summary>설명이 있는 줄에만 설명을 보인다.</summary>
    public Visibility NoteVisibility =>
        NoteText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>목록 항목을 읽어 줄 때 쓰는 이름 — 줄의 글자들을 한 문장으로 묶는다.</summary>
    public string AutomationName =>
        string.Create(
            CultureInfo.CurrentCulture,
            $"{Label}, 예상 크기 {SizeText}, {ShareText}, 화질 {PsnrText}");
}
