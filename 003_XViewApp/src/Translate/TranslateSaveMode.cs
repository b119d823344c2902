namespace XView.App.Translate;

/// <summary>
/// NewFile leaves the source untouched; Overwrite replaces the page in place.
/// </summary>
public enum TranslateSaveMode
{
    /// <summary>
    /// A sibling named by suffix; the source is never rewritten, so the same page is
    /// requested again until the problem is fixed.
    /// </summary>
    NewFile,

    /// <summary>The page rewritten in its own place, which is the common library case.</summary>
    Overwrite,
}
