namespace XView.Core.Raster;

/// <summary>
/// Why a raster operation did not produce what was asked for.
/// </summary>
public enum RasterError
{
    None = 0,

    /// <summary>The file is not there, or could not be reached.</summary>
    NotFound,

    /// <summary>The file exists but could not be read (permissions, a sleeping mount).</summary>
    IoFailure,

    /// <summary>The bytes are not a raster this reader accepts.</summary>
    Unreadable,

    /// <summary>
    /// A raster of a kind that is recognised and deliberately not served.
    /// </summary>
    UnsupportedLayout,

    /// <summary>A level index outside the raster's pyramid.</summary>
    LevelOutOfRange,

    /// <summary>A region outside its level's bounds.</summary>
    RegionOutOfRange,

    /// <summary>
    /// The region could only be decoded in part; nothing partial is cached.
    /// </summary>
    PartialRegionUnsupported,

    /// <summary>
    /// A request or stage that would allocate an answer larger than the caller's contiguous
    /// buffer cap admits. Distinct from <see cref="OutOfMemory"/>, which is virtual-address
    /// exhaustion: a flat read's argument is its own limit, not the process's.
    /// </summary>
    TooLarge,

    /// <summary>
    /// Virtual-address exhaustion, which is not the caller's buffer cap reported by TooLarge.
    /// </summary>
    OutOfMemory,
    /// <summary>
    /// Cancellation ends the read without a partial result, the same as a failed block.
    /// </summary>
    Canceled,
}
