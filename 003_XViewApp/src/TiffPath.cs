namespace XView.App;

using System.IO;
using XView.Abstractions;
using XView.Core.Sources;

/// <summary>
/// Whether a path names a TIFF file, answered by the shared image-entry classifier from the
/// file name so every caller uses the same extension set.
/// </summary>
internal static class TiffPath
{
    /// <summary>
    /// Null or empty paths are never TIFF; only the file name is classified, so directory names
    /// containing dots cannot affect the answer.
    /// </summary>
    public static bool Is(string path)
        => !string.IsNullOrEmpty(path)
           && ImageEntryClassifier.HintFor(Path.GetFileName(path.AsSpan()))
               == ImageFormatHint.Tiff;
}
