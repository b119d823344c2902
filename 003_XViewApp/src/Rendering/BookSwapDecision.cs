namespace XView.App.Rendering;

/// <summary>
/// What the shell should conclude about a deferred book swap, given how the
/// decode landed. Separating the decision from the window's busy flag keeps
/// the failure surfacing — and its reachability — reviewable without a window
/// or the GPU.
/// </summary>
internal enum BookSwapDecision
{
    /// <summary>The decode has not landed; check again later.</summary>
    Wait,

    /// <summary>
    /// The decode succeeded and the frame is on screen. The shell finalizes —
    /// for a freshly opened book that attaches its watchers and chrome.
    /// </summary>
    Ready,

    /// <summary>
    /// The decode failed, so there is no image to show. The shell announces the
    /// failure — for a freshly opened book that carries the file-specific reason
    /// and replaces the keep-showing-the-old-book fallback — instead of leaving
    /// a blank surface described as "전환 미완료".
    /// </summary>
    Failed,

    /// <summary>The decode never landed; the shell stops waiting and keeps the old book.</summary>
    TimedOut
}
