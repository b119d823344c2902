namespace XView.App.Input;

/// <summary>
/// Three steps in one gesture: keep watching, then cancel, then — only if the
/// reader commits to it — actually go quietly.
/// </summary>
public enum HoldToQuitStep
{
    /// <summary>Below the cancel threshold. Nothing changes yet.</summary>
    KeepWatching,

    /// <summary>
    /// Committed, but backed off before <see cref="HoldToQuitInterpreter.QuitThresholdMilliseconds"/>
    /// at most: restore whatever the hold changed, leaving it as if it never began.
    /// </summary>
    Cancel,

    /// <summary>Held to the end and still committed: abandon without saving.</summary>
    Quit
}
