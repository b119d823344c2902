namespace XView.App.Overlays;

/// <summary>
/// Decides when the slow-open card should appear. Kept free of any timer or
/// UI handle so the rule (only-while-empty, only-after-delay) is testable
/// without instantiating a window.
/// </summary>
public readonly record struct SlowOpenGate(TimeSpan Delay)
{
    /// <summary>
    /// A one-second wait before the card, so quick opens never flash it.
    /// </summary>
    public static SlowOpenGate Default => new(TimeSpan.FromSeconds(1));

    /// <summary>True once nothing is shown and the wait has crossed the delay.</summary>
    public bool ShouldShow(bool hasNothingToShow, TimeSpan waited) =>
        hasNothingToShow && waited >= Delay;
}
