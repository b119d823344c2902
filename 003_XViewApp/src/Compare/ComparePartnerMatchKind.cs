namespace XView.App.Compare;

/// <summary>
/// How a chosen dual-view partner was found, in decreasing order of confidence.
/// </summary>
public enum ComparePartnerMatchKind
{
    /// <summary>
    /// Not chosen automatically, and partner selection is not a step the user approves.
    /// Open the book half by half instead.
    /// </summary>
    None,

    /// <summary>
    /// A file on disk. The session's current name is either this exact file (the dialog handed
    /// it back) or a name the user already chose — either way it is the intended partner, with
    /// nothing to guess about.
    /// </summary>
    Direct,

    /// <summary>A page entry that compares in full.</summary>
    ExactEntry,

    /// <summary>A page entry whose full NAME chooses it but whose directory differs — presumed
    /// the same book in two copies, worth stating once.</summary>
    FileName,

    /// <summary>
    /// A page entry chosen only on a trimmed name, whose ending identifies which half it is
    /// (a trailing "R" says right). Nothing more.
    /// </summary>
    Stem
}
