namespace XView.Core.Filing;

/// <summary>
/// How far a filing has gotten, for a progress surface that must show motion on a patient disk.
/// </summary>
public enum FilingPhase
{
    /// <summary>
    /// Phases are listed in the order a filing runs through them.
    /// </summary>
    Preparing,
    Copying,
    Verifying,
    Finishing,
}
