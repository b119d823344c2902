namespace XView.Core.Raster;

/// <summary>
/// A tile's JPEG scan and the JPEG tables it was encoded with.
/// </summary>
internal readonly record struct TileJpeg(byte[] Bytes, byte[] Tables)
{
    /// <summary>
    /// A default instance has both arrays null, so this is how a failed encode is detected.
    /// </summary>
    public bool IsEncoded => Bytes is not null && Tables is not null;
}
