/*
 * Carries the id of the upscale job whose cancellation was requested.
 */
namespace XView.App.Overlays;

internal sealed class UpscaleCancelRequestedEventArgs : EventArgs
{
    public UpscaleCancelRequestedEventArgs(long jobId)
    {
        JobId = jobId;
    }

    public long JobId { get; }
}
