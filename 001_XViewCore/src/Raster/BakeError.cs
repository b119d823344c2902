namespace XView.Core.Raster;

/// <summary>Why a bake did not produce its output.</summary>
public enum BakeError
{
    /// <summary>
    /// Canceled is kept separate from the failures so a host can tell them apart.
    /// </summary>
    None = 0,
    Unsupported = 1,
    SourceUnreadable = 2,
    WriteFailed = 3,
    OutOfMemory = 4,
    Canceled = 5,
}
