namespace XView.App.Rendering;

/// <summary>
/// The slot's size for this presentation, taken in one call so no viewport is ever sized
/// from a half updated pair of axes.
/// </summary>
/// <param name="DipWidth">The slot's width in device independent pixels.</param>
/// <param name="DipHeight">The slot's height in device independent pixels.</param>
/// <param name="DpiScale">Device pixels per DIP.</param>
internal readonly record struct FrameSurface(float DipWidth, float DipHeight, float DpiScale);

/// <summary>
/// Remember whether a frame with content has been shown, so losing the device can keep
/// showing it instead of an empty strip.
/// </summary>
/// <remarks>
/// <para>
/// Holding is conditional on a frame having been shown. Before that there is nothing to
/// hold, so a lost device shows only the clear.
/// </para>
/// </remarks>
internal sealed class HeldFrame
{
    /// <summary>
    /// Stays set until Drop; a frame without content does not clear it, so the last content frame
    /// keeps being held.
    /// </summary>
    public bool IsHeld { get; private set; }

    /// <summary>
    /// Only sets, never clears; clearing is left to Drop, so the caller decides when a held frame
    /// stops counting.
    /// </summary>
    public void HoldIfShowing(bool hadContent)
    {
        if (hadContent)
        {
            IsHeld = true;
        }
    }

    /// <summary>
    /// Called when the held frame no longer stands for what should show.
    /// </summary>
    public void Drop() => IsHeld = false;
}
