namespace XView.App.Upscale;

/// <summary>
/// 업스케일 창이 돌려주는 답. 백그라운드 대기열과 바로 실행이 같은 값을 받는다.
/// </summary>
internal sealed record UpscaleDialogChoice(
    UpscaleEngineKind Engine,
    Uri Endpoint,
    string ApiKey,
    UpscaleTarget Target,
    IReadOnlyList<string> ModelIds,
    UpscaleRequestOptions Options,
    bool RunInBackground);
