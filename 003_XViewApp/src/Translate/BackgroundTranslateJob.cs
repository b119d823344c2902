using XView.App.Translate;

namespace XView.App;

/// <summary>대기열의 번역 한 건: 올릴 대상, 저장 방식, 서버와 키.</summary>
internal sealed class BackgroundTranslateJob : BackgroundJob
{
    internal BackgroundTranslateJob(long id, TranslateTarget target, TranslateSaveMode mode, Uri endpoint, string apiKey) : base(id)
    {
        Target = target;
        Mode = mode;
        Endpoint = endpoint;
        ApiKey = apiKey;
    }

    internal TranslateTarget Target { get; }

    internal TranslateSaveMode Mode { get; }

    internal Uri Endpoint { get; }

    internal string ApiKey { get; }
}
