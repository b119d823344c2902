namespace XView.Render.Frames
{
    /// <summary>
    /// Per-frame upload allowance. Spending is allocation-free bookkeeping
    /// reset at the start of each composed frame, so uploads are smoothed
    /// across frames and never happen in bulk.
    /// </summary>
    public sealed class UploadBudget
    {
        int _uploads;
        long _bytes;

        public UploadBudget(int maxUploadsPerFrame, long maxBytesPerFrame)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxUploadsPerFrame);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytesPerFrame);
            MaxUploadsPerFrame = maxUploadsPerFrame;
            MaxBytesPerFrame = maxBytesPerFrame;
        }

        public static UploadBudget Default => new(2, 48L * 1024 * 1024);

        public int MaxUploadsPerFrame { get; }
        public long MaxBytesPerFrame { get; }

        public int UploadsThisFrame => _uploads;
        public long BytesThisFrame => _bytes;
        /// <summary>
        /// The check uses strict less-than, so the single upload that crosses the byte limit is
        /// still allowed. For example, 40 MiB spent plus 20 MiB requested is accepted, and the next
        /// request is refused.
        /// </summary>
        public bool HasRoom => _uploads < MaxUploadsPerFrame && _bytes < MaxBytesPerFrame;

        public void BeginFrame()
        {
            _uploads = 0;
            _bytes = 0;
        }

        /// <summary>Spends one upload and its pixel bytes, or refuses atomically.</summary>
        public bool TryConsume(long bytes)
        {
            // When refused, neither counter changes.
            if (!HasRoom)
                return false;
            _uploads++;
            _bytes += bytes;
            return true;
        }
    }
}
