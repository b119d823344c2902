using XView.Abstractions;
using XView.Render.Backend;

namespace XView.Render.Frames
{
    /// <summary>
    /// Maps a page's authoritative provider state to the placeholder it
    /// presents. Error outranks every in-flight state; a page with a known
    /// size shows the skeleton until its state advances.
    /// Pure, so the selection logic is unit-testable without a backend.
    /// </summary>
    public static class PlaceholderSelector
    {
        public static PlaceholderKind Select(PageState state)
        {
            // Order matters: error, thumbnail, loading, evicted, then size knowledge. The first
            // set flag wins.
            if ((state & PageState.Failed) != 0)
                return PlaceholderKind.Error;
            if ((state & PageState.ThumbAvailable) != 0)
                return PlaceholderKind.Thumbnail;
            if ((state & (PageState.Queued | PageState.Decoding)) != 0)
                return PlaceholderKind.Spinner;
            if ((state & PageState.Evicted) != 0)
                return PlaceholderKind.Evicted;
            return (state & PageState.SizeKnown) == 0
                ? PlaceholderKind.Unknown
                : PlaceholderKind.Skeleton;
        }
    }
}
