namespace XView.Core.Geo;

/// <summary>
/// A coordinate system: the world lon/lat frame or a UTM grid, and nothing
/// else.
/// </summary>
/// <remarks>
/// The unsupported state exists so callers can name a coordinate system
/// outside these two cases rather than guess.
/// </remarks>
public readonly record struct GeoCrs(GeoCrsKind Kind, int UtmZone)
{
    /// <summary>The lowest UTM zone number, 1 through 60.</summary>
    private const int MinUtmZone = 1;

    /// <summary>The highest UTM zone number; the EPSG UTM codes are 326xx and 327xx.</summary>
    private const int MaxUtmZone = 60;

    /// <summary>
    /// A coordinate system outside the supported ones.
    /// </summary>
    public static GeoCrs Unsupported => new(GeoCrsKind.Unsupported, UtmZone: 0);

    /// <summary>The world lon/lat frame.</summary>
    public static GeoCrs Wgs84 => new(GeoCrsKind.Wgs84Geographic, UtmZone: 0);

    /// <summary>Whether this is one of the two supported coordinate systems.</summary>
    public bool IsSupported => Kind is not GeoCrsKind.Unsupported;

    /// <summary>
    /// The EPSG code of the UTM grid — 326xx in the north, 327xx in the south —
    /// or zero when there is no grid.
    /// </summary>
    public int ProjectedEpsg => Kind switch
    {
        GeoCrsKind.UtmNorth => 32600 + UtmZone,
        GeoCrsKind.UtmSouth => 32700 + UtmZone,
        _ => 0,
    };

    /// <summary>
    /// The coordinate system's usual name, naming the UTM zone and hemisphere
    /// rather than the bare EPSG number.
    /// </summary>
    public string DisplayName => Kind switch
    {
        GeoCrsKind.Wgs84Geographic => "WGS 84",
        GeoCrsKind.UtmNorth => $"WGS 84 / UTM {UtmZone}N",
        GeoCrsKind.UtmSouth => $"WGS 84 / UTM {UtmZone}S",
        _ => "지원하지 않는 좌표계",
    };

    /// <summary>
    /// Puts a projected CRS back together from its EPSG code, the inverse of
    /// <see cref="ProjectedEpsg"/>.
    /// </summary>
    /// <param name="epsg">
    /// A UTM code: 326xx for the north, 327xx for the south, xx the UTM zone from
    /// 1 through 60. Any other value yields <see cref="Unsupported"/>.
    /// </param>
    public static GeoCrs FromProjectedEpsg(int epsg)
    {
        // Only zones 1 to 60 count: 32601 gives UTM 1N, 32700 gives Unsupported, and 32760 gives
        // UTM 60S.
        var north = epsg - 32_600;
        if (north is >= MinUtmZone and <= MaxUtmZone)
        {
            return new GeoCrs(GeoCrsKind.UtmNorth, UtmZone: north);
        }

        var south = epsg - 32_700;
        // A code in neither range, such as a geographic one, comes back as Unsupported rather than
        // as a guessed zone.
        return south is >= MinUtmZone and <= MaxUtmZone
            ? new GeoCrs(GeoCrsKind.UtmSouth, UtmZone: south)
            : Unsupported;
    }
}
