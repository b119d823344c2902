namespace XView.App.Rendering;

/// <summary>
/// What one frame did, and so whether another is wanted.
/// </summary>
/// <remarks>
/// <para>
/// The frame itself reports whether it believes it has work still to do, so the loop
/// does not have to infer it from retained state.
/// </para>
/// <para>
/// <see cref="Idle"/> is the default and the most common outcome: nothing needed
/// presenting and nothing is in flight, so the loop can park until it is signalled.
/// <see cref="BackoffMilliseconds"/> is zero in that case for the same reason.
/// </para>
/// </remarks>
/// <param name="Presented">A frame was presented.</param>
/// <param name="PaintedContent">
/// The drawn surface contained content rather than only the frame's background clear.
/// </param>
/// <param name="NeedsAnotherFrame">
/// Something is known to be in flight or pending, so another frame is wanted.
/// </param>
/// <param name="BackoffMilliseconds">
/// Delay before the next frame when <see cref="NeedsAnotherFrame"/> is set.
/// </param>
internal readonly record struct FrameOutcome(
        bool Presented,
        bool PaintedContent,
        bool NeedsAnotherFrame,
        int BackoffMilliseconds)
{
    /// <summary>
    /// The default struct has every flag false and a zero backoff, which is exactly the idle
    /// outcome, so no separate constant is stored.
    /// </summary>
    public static FrameOutcome Idle => default;
}
