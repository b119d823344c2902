namespace XView.Abstractions;

/// <summary>Metadata about an imported image file.</summary>
public readonly record struct ImageInfo(
    PageDimensions Size,
    bool HasAlpha,
    ImageFormatHint Format,
    ImageOrientation Orientation,
    int FrameCount
)
{
    /// <summary>
    /// Only a frame count above one counts as animated, so a zero or single-frame value both read
    /// as a still image.
    /// </summary>
    public bool IsAnimated => FrameCount > 1;

    /// <summary>Display dimensions respecting orientation (e.g. 90° swaps width/height).</summary>
    public PageDimensions DisplaySize => Orientation switch
    {
        ImageOrientation.Rotate90 or ImageOrientation.Transverse or
        ImageOrientation.Rotate270 or ImageOrientation.Transpose
            => new PageDimensions(Size.Height, Size.Width),
        _ => Size
    };
}
