namespace XView.Core.Filing;

/// <summary>
/// Whether a file may be sent to the Recycle Bin, and if not, the one reason why.
/// </summary>
/// <remarks>
/// <b>Never a guess.</b> Windows itself decides: <c>SHQueryRecycleBinW</c> on the file's drive
/// root says whether the shell would give this volume a real recycle bin, and the per-drive
/// <c>NukeOnDelete</c> policy is the one thing stronger than that (an administrator can force
/// permanent deletion with the shell's own delete still succeeding).
/// </remarks>
public enum RecycleEligibility
{
    /// <summary>
    /// The shell will recycle this file: the volume has a recycle bin, the bin is enabled, and the
    /// file fits the limit and the free-space requirement.
    /// </summary>
    Eligible = 0,

    /// <summary>The shell itself says this volume has no recycle bin (network, removable, RAM disk).</summary>
    VolumeDoesNotRecycle = 1,

    /// <summary>An administrator disabled the recycle bin for this particular drive.</summary>
    DisabledForVolume = 2,

    /// <summary>Larger than the user's recycle limit — the bin would refuse it and the inbox delete would destroy it anyway.</summary>
    ExceedsLimit = 3,

    /// <summary>Filing it in the bin would leave less free space on the volume than was asked of us.</summary>
    InsufficientFree = 4,
}
