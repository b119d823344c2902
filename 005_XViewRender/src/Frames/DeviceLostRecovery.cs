using XView.Abstractions;
using XView.Render.Caching;

namespace XView.Render.Frames
{
    /// <summary>
    /// Device-loss purge and O(visible) resume planner. The caller executes
    /// uploads under its existing upload budget and stops when it is exhausted.
    /// </summary>
    public sealed class DeviceLostRecovery
    {
        /// <summary>
        /// The buffer has a fixed capacity, so planning never allocates. Pages beyond maxCandidates
        /// in the range are simply not planned.
        /// </summary>
        readonly int[] _candidates;
        int _count;

        public DeviceLostRecovery(int maxCandidates = 64)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxCandidates);
            _candidates = new int[maxCandidates];
        }

        public bool IsRecovering => _count > 0;
        public int LostCount { get; private set; }
        public long ProbeCount { get; private set; }
        public ReadOnlySpan<int> Candidates => _candidates.AsSpan(0, _count);

        public void DropTextures(TextureCache cache)
        {
            ArgumentNullException.ThrowIfNull(cache);
            // All textures from the lost device are discarded. The old plan is invalid too, so the
            // count resets.
            cache.Clear();
            _count = 0;
            LostCount++;
        }

        /// <summary>Only the visible range, including require-load ranges, is probed.</summary>
        public int Plan(IPageProvider provider, int firstIndex, int lastIndex)
        {
            ArgumentNullException.ThrowIfNull(provider);
            _count = 0;
            int start = Math.Max(0, firstIndex);
            // The upper bound is clamped to the provider's page count. An empty book or an
            // inverted range plans nothing.
            int finish = Math.Min(provider.PageCount - 1, lastIndex);
            for (int index = start; index <= finish && _count < _candidates.Length; index++)
            {
                // Every probed index counts, not only the accepted ones, so ProbeCount tracks the
                // cost of the scan.
                ProbeCount++;
                // Only pages whose decoded pixels are still available can be uploaded again
                // without a new decode.
                if (((int)provider.GetPageState(index) & (int)PageState.Cached) != 0)
                    _candidates[_count++] = index;
            }
            return _count;
        }

        /// <summary>
        /// Consumes the planned release-safe pixels through the pre-warm/upload
        /// path. Remaining pages are compacted for the next budgeted frame.
        /// </summary>
        public int Resume(FrameRenderer renderer, int targetPixelWidth, int targetPixelHeight)
        {
            ArgumentNullException.ThrowIfNull(renderer);
            if (_count == 0)
                return 0;

            int uploaded = renderer.Prewarm(Candidates, targetPixelWidth, targetPixelHeight,
                out int consumed);
            // If the budget had no room, nothing was consumed and the plan stays intact for the
            // next frame.
            if (consumed <= 0)
                return 0;

            int remaining = _count - consumed;
            // Unprocessed candidates shift to the front. With 10 planned and 3 consumed, entries
            // 3–9 become 0–6.
            if (remaining > 0)
                Array.Copy(_candidates, consumed, _candidates, 0, remaining);
            _count = Math.Max(0, remaining);
            return uploaded;
        }
    }
}
