using XView.Abstractions;

namespace XView.Core.Raster;

/// <summary>
/// Forwards decoded bands to a <see cref="BandRelay"/>.
/// </summary>
/// <remarks>Write returns false once nothing is left to post or the relay refuses the band.</remarks>
internal sealed class RelayBandSink(BandRelay relay, int height, CancellationToken ct) : IImageBandSink
{
    private BandRelay relay = relay;

    private int height = height;

    public bool Write(PixelBuffer band, int top)
    {
        ArgumentNullException.ThrowIfNull(band);
        // Bands are 256 rows, and the last is trimmed to the image height; a top at or past the
        // height posts nothing.
        var rows = Math.Min(256, height - top);
        return rows > 0 && relay.Post(band, top, rows, ct);
    }
}
