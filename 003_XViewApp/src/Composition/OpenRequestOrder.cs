namespace XView.App.Composition;

// Orders asynchronous opens at the user's request rather than at decoder completion. Rapid
// retargets leave only the latest result commit-eligible, so an older prepare can finish safely
// into its own disposable provider without replacing storage, renderer, metadata, or history.
internal sealed class OpenRequestOrder
{
    private long _latest;

    internal long Begin()
    {
        // Ids start at 1 and strictly increase, so zero is never a valid request.
        return Interlocked.Increment(ref _latest);
    }

    internal bool IsCurrent(long requestId)
    {
        // Any later Begin makes all earlier ids stale.
        return requestId > 0 && Interlocked.Read(in _latest) == requestId;
    }
}
