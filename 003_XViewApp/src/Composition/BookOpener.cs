namespace XView.App.Composition;

// Turns a user-supplied path into an opened book. The opener is a fresh instance per open
// attempt; RAW content goes through its own raster opener.
public sealed class BookOpener
{
    private readonly AppServices _services;
    private readonly RasterOpener _raster;
    /// <summary>
    /// These counters are per instance; since each open gets a fresh opener, they start at zero for
    /// every attempt.
    /// </summary>
    private int _sourceMarked;
    private int _preparedMarked;

    public BookOpener(AppServices services, RasterBakeService bakery)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(bakery);
        _services = services;
        _raster = new RasterOpener(services, bakery);
    }
}
