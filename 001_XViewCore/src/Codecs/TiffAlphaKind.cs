namespace XView.Core.Codecs;

/// <summary>
/// Extra-sample kind for an RGBA-equivalent TIFF's fourth channel (libtiff <c>EXTRASAMPLE_*</c>).
/// </summary>
internal enum TiffAlphaKind
{
    /// <summary>Not in the supported RGBA-equivalent set ...</summary>
    None = 0,

    /// <summary>
    /// libtiff <c>EXTRASAMPLE_ASSOCALPHA</c> (tag value 1): color is premultiplied by alpha.
    /// SkiaSharp <c>TiffCodec</c>'s native dispatch maps only <c>UNSPECIFIED</c> / <c>UNASSALPHA</c>
    /// to <c>Unpremul</c>; <c>ASSOCALPHA</c>
    /// falls through to <c>Opaque</c> (premultiplied input tagged Opaque, an ALPHA_TYPE_OPAQUE
    /// invariant break if declared directly). Callers must keep the pixels <c>Premul</c>, ignore
    /// the declared <c>Opaque</c>, and re-tag via the unchecked premul constructor.
    /// </summary>
    Premultiplied = 1,

    /// <summary>libtiff <c>EXTRASAMPLE_UNASSALPHA</c> (tag value 2): true alpha over straight color.</summary>
    Straight = 2,
}
