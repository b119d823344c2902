namespace XView.Core.Geo;

/// <summary>
/// Classification of a GeoTIFF coordinate reference system from decoded ProjectedCSTypeGeoKey (3072)
/// and GeographicTypeGeoKey (2048).
/// </summary>
/// <remarks>
/// <para>
/// Authority naming is descriptive only; full EPSG/OGC WKT is not stored.
/// </para>
/// </remarks>
public enum GeoCrsKind
{
    /// <summary>
    /// Absent, malformed, or unclassified georeferencing. Blocks display when nonzero geo tags exist.
    /// </summary>
    Unsupported = 0,

    /// <summary>Plausible WGS84 geographic, EPSG:4326 lane; not yet metric conversion.</summary>
    Wgs84Geographic,

    /// <summary>UTM projected northern zones 1–60 (EPSG 32601–32660).</summary>
    UtmNorth,

    /// <summary>UTM projected southern zones 1–60 (EPSG 32701–32760).</summary>
    UtmSouth,
}
