using System.Globalization;

namespace XView.App.Dialogs;

/// <summary>품질 줄의 글자들 — 품질, 예상 크기와 그 몫, 화질 말, 알림.</summary>
public sealed partial class RecompressRow
{
    /// <summary>무손실이면 0.</summary>
    public int Quality => _estimate.Quality;

    public string Label => _estimate.IsLossless
        ? "무손실"
        : string.Create(CultureInfo.CurrentCulture, $"품질 {_estimate.Quality}");

    /// <summary>실측이면 그 크기, 표본 추정이면 ± 95% 구간을 붙인다.</summary>
    public string SizeText => _estimate.IsExact
        ? ByteText.Describe(_estimate.Bytes)
        : $"약 {ByteText.Describe(_estimate.Bytes)} ± {ByteText.Describe(_estimate.HalfWidth)}";

    /// <summary>지금 파일 크기에 대한 몫. 원본 크기를 모르면 비운다.</summary>
    public string ShareText => SourceBytes <= 0
        ? string.Empty
        : string.Create(CultureInfo.CurrentCulture, $"지금의 {_estimate.Bytes * 100d / SourceBytes:0}%");

    public string PsnrText => _estimate.IsLossless || !double.IsFinite(_estimate.Psnr)
        ? "원본과 같습니다"
        : string.Create(CultureInfo.CurrentCulture, $"PSNR {_estimate.Psnr:0.0} dB · {RecompressQualityWords.Describe(_estimate.Psnr)}");

    /// <summary>알파가 있는 원본을 손실 품질로 담으면 알파가 빠진다.</summary>
    public string NoteText => HasAlpha && !_estimate.IsLossless ? "이 품질은 알파 채널을 남기지 못합니다." : string.Empty;
}
