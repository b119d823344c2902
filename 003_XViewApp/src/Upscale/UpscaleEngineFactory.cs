namespace XView.App.Upscale;

/// <summary>설정에서 고른 엔진을 만든다. 로컬 엔진은 따로 설치한 실행 파일을 쓴다.</summary>
internal static class UpscaleEngineFactory
{
    internal static IUpscaleEngine Create(UpscaleEngineKind engine, HttpClient http, Uri endpoint, string apiKey) =>
        engine == UpscaleEngineKind.Remote
            ? new RemoteUpscaleEngine(http, endpoint, apiKey)
            : new LocalUpscaleEngine(LocalEngineLayout.Deployed);
}
