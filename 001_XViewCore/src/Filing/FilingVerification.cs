namespace XView.Core.Filing;

/// <summary>
/// How EXACTLY the filed bytes were checked against the loaded book.
/// </summary>
public enum FilingVerification
{
    /// <summary>Re-read the filed copy and compare it to the source, byte for byte.</summary>
    Content = 0,

    /// <summary>
    /// Trust the byte count the copy's writes added up to. Reads nothing back, so the copy makes
    /// exactly one pass over the source.
    /// </summary>
    Length = 1,
}
