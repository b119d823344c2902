namespace XView.App;

/// <summary>
/// One row of the background queue (upscale, translate, recompress): its id, its own cancel, and a
/// token linked to the window's closing.
/// </summary>
internal abstract class BackgroundJob : IDisposable
{
    private readonly CancellationTokenSource _cancel = new();

    protected BackgroundJob(long id)
    {
        Id = id;
    }

    internal long Id { get; }

    internal bool IsCancellationRequested => _cancel.IsCancellationRequested;

    internal void Cancel() => _cancel.Cancel();

    /// <summary>The caller owns and disposes the returned source.</summary>
    internal CancellationTokenSource CreateLinkedCancellation(CancellationToken other) =>
        CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token, other);

    public void Dispose() => _cancel.Dispose();
}

/// <summary>A queued TIFF recompress at one quality.</summary>
internal sealed class BackgroundRecompressJob : BackgroundJob
{
    internal BackgroundRecompressJob(long id, string path, int quality) : base(id)
    {
        Path = path;
        Quality = quality;
    }

    internal string Path { get; }

    internal int Quality { get; }
}
