namespace XView.App.Upscale;

/// <summary>
/// 모든 모델이 실패했을 때 진행 창에 보일 제목과 자세한 내용.
/// </summary>
internal sealed record UpscaleFailurePresentation(string Category, string Detail)
{
    /// <summary>
    /// The category comes from the first failure's kind; <paramref name="started"/> tells whether
    /// any model got as far as reporting progress, which separates "could not start" from
    /// "stopped halfway". The detail lists every model's own message.
    /// </summary>
    internal static UpscaleFailurePresentation From(
        (string ModelId, UpscaleResult Result)[] failures,
        Dictionary<string, bool> started)
    {
        ArgumentNullException.ThrowIfNull(failures);
        ArgumentNullException.ThrowIfNull(started);

        var error = failures.Length == 0 ? UpscaleError.EngineFailed : failures[0].Result.Error;
        var anyStarted = started.Values.Any(static value => value);
        var category = error switch
        {
            UpscaleError.Canceled => "취소됨",
            UpscaleError.InvalidConfiguration or UpscaleError.ScaleUnsupported => "설정 오류",
            UpscaleError.SourceUnavailable => "원본을 읽지 못함",
            UpscaleError.ServerRejected => "서버가 요청을 거절함",
            UpscaleError.InvalidResponse or UpscaleError.DownloadFailed => "서버 응답 오류",
            UpscaleError.NetworkFailure => "서버에 연결하지 못함",
            UpscaleError.WriteFailure => "결과를 저장하지 못함",
            UpscaleError.EngineMissing => "업스케일 엔진이 없음",
            UpscaleError.GpuUnavailable or UpscaleError.ModelRejectedByGpu => "그래픽 장치 문제",
            _ => "업스케일 엔진 오류",
        };
        if (error != UpscaleError.Canceled)
        {
            category += anyStarted ? " · 처리 중에 멈췄습니다" : " · 처리를 시작하지 못했습니다";
        }

        var detail = string.Join(
            Environment.NewLine,
            failures.Select(static item => item.ModelId + ": " + item.Result.Detail));
        return new UpscaleFailurePresentation(category, detail);
    }
}
