using XView.Native;

namespace XView.App.Display;

/// <summary>
/// The display mode a rotation requests. Orientations are quarter turns: 0 normal,
/// 1, 2 upside down, 3 — wrapping around after 3.
/// </summary>
public static class MonitorRotationPlan
{
    /// <summary>
    /// Four quarter turns make a full circle; orientation values are reduced modulo this, so 3
    /// steps on to 0.
    /// </summary>
    private const uint Turns = 4;

    /// <summary>One clockwise step around the wheel, wrapping.</summary>
    public static uint NextClockwise(uint current) => (current + 1) % Turns;

    /// <summary>
    /// Whether a step between the two orientations swaps which side is longer — a
    /// quarter-turn. Half-turns and the identity do not.
    /// </summary>
    public static bool SwapsSides(uint from, uint to) => IsUpright(from) != IsUpright(to);

    /// <summary>
    /// The mode to request: the target orientation, with width and height exchanged
    /// whenever the step swaps the sides, and kept otherwise.
    /// </summary>
    public static DisplayMode TargetFor(DisplayMode current, uint to) =>
        SwapsSides(current.Orientation, to) ? new DisplayMode(to, current.PelsHeight, current.PelsWidth) : new DisplayMode(to, current.PelsWidth, current.PelsHeight);

    /// <summary>
    /// Even orientations (0, 2) share one side order and odd ones (1, 3) the other; for example,
    /// going from 0 to 1 or from 3 to 2 swaps the sides, while going from 1 to 3 does not.
    /// </summary>
    private static bool IsUpright(uint orientation) => orientation % 2 == 0;
}
