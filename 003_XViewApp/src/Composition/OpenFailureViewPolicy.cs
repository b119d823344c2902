using XView.Abstractions;

namespace XView.App.Composition;

// Decides whether a failed open clears the presently shown book; only one failure kind does.
internal static class OpenFailureViewPolicy
{
    /// <summary>
    /// Every other error leaves the current book on screen.
    /// </summary>
    internal static bool ClearsCurrent(OpenError error) => error == OpenError.UnsupportedFormat;
}
