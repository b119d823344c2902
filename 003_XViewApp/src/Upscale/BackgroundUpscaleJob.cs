using XView.App.Upscale;

namespace XView.App;

/// <summary>대기열의 업스케일 한 건. 결과는 원본 옆에 새 이름으로 놓인다.</summary>
internal sealed class BackgroundUpscaleJob : BackgroundJob
{
    internal BackgroundUpscaleJob(
        long id,
        string originalPath,
        bool isArchive,
        UpscaleEngineKind engine,
        Uri endpoint,
        string apiKey,
        string modelId,
        UpscaleRequestOptions options) : base(id)
    {
        OriginalPath = originalPath;
        IsArchive = isArchive;
        Engine = engine;
        Endpoint = endpoint;
        ApiKey = apiKey;
        ModelId = modelId;
        Options = options;
    }

    internal string OriginalPath { get; }

    internal bool IsArchive { get; }

    internal UpscaleEngineKind Engine { get; }

    internal Uri Endpoint { get; }

    internal string ApiKey { get; }

    internal string ModelId { get; }

    internal UpscaleRequestOptions Options { get; }
}
