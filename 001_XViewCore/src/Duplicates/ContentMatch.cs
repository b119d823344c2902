using System.Buffers;

namespace XView.Core.Duplicates;

/// <summary>
/// How the bytes behind two paths compare — the safety question, asked recursively.
/// </summary>
/// <remarks>
/// A sweep deletes a duplicate only on <see cref="Identical"/>, and asks once per
/// <b>resolved</b> path pair: a junction that reaches its own target graded as
/// <see cref="SameFile"/>, not as a match (deleting it would delete the live file through
/// the link). Every other value is a reason not to delete.
/// </remarks>
public enum ContentMatch
{
    /// <summary>The bytes are the same.</summary>
    Identical,

    /// <summary>The same file reached twice — by a link, two spellings, or the same path scanned twice.</summary>
    SameFile = 5,

    /// <summary>The bytes differ.</summary>
    Different = 1,

    /// <summary>Something went missing between listing and comparison.</summary>
    Missing,

    /// <summary>A handle could not be opened because something else holds the file.</summary>
    Locked,

    /// <summary>Permission denied. Never an error mid-list: the pair is simply not a match.</summary>
    AccessDenied,
}
