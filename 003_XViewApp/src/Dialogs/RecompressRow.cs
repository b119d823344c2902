using System.Globalization;

namespace XView.App.Dialogs;

/// <summary>
/// The texts of one quality row, worked out from its estimate.
/// </summary>
public sealed partial class RecompressRow
{
    /// <summary>The quality this row writes; 0 is lossless.</summary>
    public int Quality => _estimate.Quality;

    public string Label => _estimate.IsLossless
        ? "무손실"
        : string.Create(CultureInfo.CurrentCulture, $"품질 {_estimate.Quality}");

    /// <summary>The expected size; a sampled estimate carries its ± band.</summary>
    public string SizeText => _estimate.IsExact || _estimate.HalfWidth <= 0
        ? ByteText.Describe(_estimate.Bytes)
        : $"{ByteText.Describe(_estimate.Bytes)} ± {ByteText.Describe(_estimate.HalfWidth)}";

    /// <summary>The expected size as a share of the file as it is now.</summary>
    public string ShareText => SourceBytes > 0
        ? string.Create(CultureInfo.CurrentCulture, $"지금 크기의 {_estimate.Bytes * 100d / SourceBytes:0}%")
        : string.Empty;

    /// <summary>PSNR in dB and what it means to the eye; lossless keeps every pixel.</summary>
    public string PsnrText => _estimate.IsLossless || !double.IsFinite(_estimate.Psnr)
        ? "원본과 같습니다"
        : string.Create(CultureInfo.CurrentCulture,
            $"PSNR {_estimate.Psnr:0.0} dB · {RecompressQualityWords.Describe(_estimate.Psnr)}");

    /// <summary>Only a lossy row of an image with alpha has something to add: the alpha is dropped.</summary>
    public string NoteText => HasAlpha && !_estimate.IsLossless
        ? "이 품질은 알파 채널(투명도)을 남기지 못합니다."
        : string.Empty;
}
