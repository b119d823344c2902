namespace XView.App.Diagnostics;

/// <summary>
/// What travels with the feedback text. This is the live-risk axis: text only is
/// harmless; the latest diagnostic log can carry local artifacts; the critical log
/// adds the most recent failure evidence, which is the most likely to carry local
/// artifacts. The UI must state this before anything is sent (boundary 3).
/// </summary>
internal enum FeedbackUploadKind
{
    /// <summary>Just the message. No device identifier, no outbound network at all without explicit choice.</summary>
    FeedbackOnly,

    /// <summary>Message plus the latest diagnostic log. May include local artifacts.</summary>
    DiagnosticLog,

    /// <summary>Message plus the latest diagnostic log and the critical log. May include local artifacts.</summary>
    CriticalLog,
}
