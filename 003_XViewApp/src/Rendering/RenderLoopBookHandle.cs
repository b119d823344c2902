namespace XView.App.Rendering;

/// <summary>렌더 루프가 쥔 책을 넘겨받는 손잡이. 버리면 책을 내려놓고 파일이 풀릴 때까지 기다린다.</summary>
/// <remarks>
/// The filer, the eraser and the page removal dispose this before they touch the file, so the
/// loop's archive handle is closed first. The loop closes books on its own thread; the only sign
/// that a close has finished is <see cref="RenderLoop.ClosedBookCount"/> moving on.
/// </remarks>
internal sealed class RenderLoopBookHandle : IAsyncDisposable
{
    /// <summary>With no book open nothing is closed, so the wait has to end on its own.</summary>
    private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(15);

    private RenderLoop? _loop;

    public RenderLoopBookHandle(RenderLoop loop)
    {
        ArgumentNullException.ThrowIfNull(loop);
        _loop = loop;
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose must not surrender whatever book was opened in the meantime.
        var loop = Interlocked.Exchange(ref _loop, null);
        if (loop is null) return;

        int closedBefore = loop.ClosedBookCount;
        loop.Post(new RenderCommand(RenderCommandKind.SurrenderBook));
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        while (loop.ClosedBookCount == closedBefore
            && System.Diagnostics.Stopwatch.GetElapsedTime(started) < CloseWait)
        {
            await Task.Delay(PollInterval).ConfigureAwait(false);
        }
    }
}
