namespace XView.Core.Pipeline;

/// <summary>창 계획의 양자화 상수.</summary>
internal static class WindowPlan
{
    /// <summary>
    /// Velocity enters the mailbox key in quarter pages per second, as the renderer's change detector
    /// quantises it, so jitter below that is not a new window.
    /// </summary>
    internal const float VelocityKeyScale = 4f;
}
