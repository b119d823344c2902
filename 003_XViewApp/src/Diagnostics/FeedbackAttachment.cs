namespace XView.App.Diagnostics;

/// <summary>
/// A file the tester selected to send with a feedback comment.
/// </summary>
/// <param name="Path">Absolute path the submitting layer reads the file from on send.</param>
/// <param name="Name">File name alone — the chip shows this, not the full path.</param>
/// <param name="Bytes">Size of the file at the time it was chosen.</param>
/// <remarks>
/// Deliberately a plain record rather than a <c>StorageFile</c> handle: it needs to
/// be cheap to copy into the view model, testable without any WinRT dependency, and —
/// unlike a handle — still meaningful after the picker has closed.
/// </remarks>
internal readonly record struct FeedbackAttachment(string Path, string Name, long Bytes)
{
    /// <summary>
    /// Measures a picked file, or returns <see langword="null"/> when it can no longer
    /// be read at the moment it is chosen.
    /// </summary>
    /// <remarks>
    /// Runs off the caller's thread because picking and sending are two different
    /// gestures: between the two the file can be deleted, moved, or stop being
    /// reachable (an unmapped drive, a cloud placeholder that has gone away), and a
    /// synchronous stat on the UI thread would hitch the click itself. A file that
    /// resolves to no size is declined here rather than queued to fail at send time,
    /// where the error would no longer be attached to the file that caused it.
    /// </remarks>
    internal static Task<FeedbackAttachment?> InspectAsync(string path, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            // A request that is already cancelled never touches the file system.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var info = new FileInfo(path);
                // Exists is false for a directory path as well as for a missing file, so either
                // case yields null.
                return info.Exists
                    ? (FeedbackAttachment?)new FeedbackAttachment(info.FullName, info.Name, info.Length)
                    : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // An unreachable drive, a denied path or a path format that is not supported all
                // decline the attachment here, instead of failing later at send time.
                return null;
            }
        }, cancellationToken);
}
