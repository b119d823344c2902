namespace XView.Core.Filing;

/// <summary>
/// The single file-deletion operation the whole app funnels through — one place where the Recycle
/// Bin decision, the last-moment existence check, and error-to-prose mapping all live, and the
/// reason a test can exercise every branch without actually touching the Recycle Bin.
/// </summary>
public interface IBookFileEraser
{
    /// <summary>
    /// Deletes <paramref name="path"/>. Never throws; the result says everything that happened.
    /// </summary>
    BookDeleteResult DeleteFile(string path, bool sendToRecycleBin);
}
