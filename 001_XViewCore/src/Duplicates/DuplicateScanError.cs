namespace XView.Core.Duplicates;

/// <summary>Why a sweep could not sweep. A file that cannot be read is never one of these.</summary>
public enum DuplicateScanError
{
    /// <summary>
    /// None means the sweep ran. Files that could not be read are graded per pair and are not
    /// reported here.
    /// </summary>
    None,
    InvalidPath,
    DirectoryNotFound,
    AccessDenied,
    IoFailure,
}

/// <summary>
/// Where a sweep is, so a long hashing pass on a patient drive shows motion instead of a
/// frozen count.
/// </summary>
public enum DuplicateScanPhase
{
    /// <summary>
    /// Phases are listed in the order a sweep runs through them.
    /// </summary>
    Listing,
    Screening,
    Hashing,
    Verifying,
    Deleting,
}
