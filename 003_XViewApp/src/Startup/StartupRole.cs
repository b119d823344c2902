namespace XView.App.Startup;

/// <summary>
/// What one launch decides to become, given the outcome of the claim.
///
/// Separated from the claim itself so a copy built without the obsolete
/// breakaway gate (`XVIEW_SINGLETON=1`) can omit the gate entirely — the claim's
/// own OS lock still decides who wins once two launches race, which is the whole
/// point of the gate. Keeping the gate and the decision apart is also what makes
/// the rule below testable without raising three processes.
/// </summary>
internal enum StartupRole
{
    /// <summary>First launch, or an explicit second window. Runs the normal startup.</summary>
    Primary,

    /// <summary>
    /// A launch that must defer to the original — the breakaway gate, or losing
    /// the startup claim to another launch that got there first. Exits quietly.
    /// </summary>
    HandOff,

    /// <summary>
    /// Deferred, but there is nothing to defer to: delivering the request would
    /// need this process's own window LIST-box, which freezes under a
    /// wineventhook. Continue as a normal launch
    /// instead of exiting — two windows for one request is the cost of never
    /// losing one.
    /// </summary>
    SecondWindow
}
