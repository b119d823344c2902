namespace XView.App.Diagnostics;

/// <summary>
/// Temporary review record for unexpected image opens. This intentionally carries
/// no image bytes and no full path; the caller logs only the opaque path identity
/// and fast authentication summary.
/// </summary>
internal enum OpenOrigin
{
    /// <summary>
    /// Records where an image open came from so an unexpected open can be traced.
    /// </summary>
    Internal,
    OleDrop,
    FileAssociation,
    FilePicker,
    SessionRestore
}
