namespace XView.App.Rendering;

/// <summary>Why a cursor position did or did not resolve to a coordinate.</summary>
internal enum GeoPickResult
{
    /// <summary>
    /// The current book carries no usable GPS: a plain image file, a ZIP without
    /// it, or an album whose files never did. There is no coordinate to ask for,
    /// so the read affordance must say exactly that instead of feeling broken.
    /// </summary>
    NoGeoreference,

    /// <summary>No device handed us a position this session.</summary>
    NoCursor,

    /// <summary>The cursor was not over the application window.</summary>
    NoPointer,

    /// <summary>
    /// There is no resolved frame to project through — the surface is missing or
    /// no page has drawn yet. Distinct from <see cref="NoGeoreference"/> so the
    /// read affordance can say "wait a beat" rather than silently do nothing.
    /// </summary>
    NoFrame,

    /// <summary>
    /// The page is turned, so the cursor no longer lies over ground that matches
    /// the EXIF fix. The reader adjusts the turn rather than paying a transform
    /// that is wrong at the edges.
    /// </summary>
    Rotated,

    /// <summary>The cursor was over chrome or past the page edge, not over the image.</summary>
    Outside,

    /// <summary>
    /// The grid and the measured image ratio disagree, so the pixel would be
    /// placed on the wrong part of the globe. A refusal, not an embarrassment.
    /// </summary>
    Unprojectable,

    /// <summary>The answer exists. The payload carries it.</summary>
    Located
}
