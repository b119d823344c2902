namespace XView.Core.Filing;

/// <summary>
/// Why a filing did or did not happen, in a form two different hosts can phrase.
/// </summary>
/// <remarks>
/// The I/O set is kept apart from the arc's own answers because a host owes the user different
/// words for "I refused" and "your disk refused".
/// </remarks>
public enum FilingOutcome
{
    /// <summary>The host lost the disk under it. A protocol violation, not a refusal.</summary>
    IoFailure = 0,

    /// <summary>
    /// Outcomes from Filed through Canceled are the arc's own answers; the later values are I/O
    /// refusals a host phrases as the disk's.
    /// </summary>
    Filed = 1,
    Skipped = 2,
    Canceled = 3,
    NothingToUndo = 4,
    NotTheOpenBook = 5,
    SourceMissing = 6,
    SourceLocked = 7,
    DestinationNotConfigured = 8,
    DestinationMissing = 9,
    DestinationNotADirectory = 10,
    DestinationInvalid = 11,
    DestinationSameAsSource = 12,
    NameCollision = 13,
    PathTooLong = 14,
    PermissionDenied = 15,
    ReadOnlyMedia = 16,
    DiskFull = 17,
    /// <summary>
    /// The copy's check failed against the source under the configured verification mode.
    /// </summary>
    VerificationFailed = 18,
    /// <summary>
    /// The destination holds a good copy but the source could not be removed, so the book now
    /// exists in both places.
    /// </summary>
    CopiedButSourceRemains = 19,
}
