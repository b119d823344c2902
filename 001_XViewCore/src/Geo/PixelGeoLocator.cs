namespace XView.Core.Geo;


/// <summary>
/// Applies a <see cref="GeoReference"/>'s affine to a pixel, for any caller that needs a
/// latitude/longitude answer for a pixel position.
/// </summary>
public static class PixelGeoLocator {

    /// <summary>
    /// Applies `reference`'s affine to a pixel, producing a WGS 84 latitude/longitude.
    /// </summary>
    /// <returns>False when `reference` has no supported CRS or the pixel maps outside valid lat/lon range.</returns>
    public static bool TryLocate(in GeoReference reference, double pixelX, double pixelY, out GeoPoint point) {
        point = GeoPoint.None;
        // Non-finite pixel input is rejected before it can turn into a NaN coordinate.
        if (reference.IsKnown == false || double.IsFinite(pixelX) == false || double.IsFinite(pixelY) == false) { return (false); }

        reference.ToModel(pixelX, pixelY, out double x, out double y);
        if (double.IsFinite(x) == false || double.IsFinite(y) == false) { return (false); }

        GeoCrs crs = reference.Crs;
        GeoPoint resolved;
        switch (crs.Kind) {
            case GeoCrsKind.Wgs84Geographic:
                // Geographic model coordinates are x = longitude and y = latitude, so GeoPoint
                // takes them as (y, x).
                resolved = new GeoPoint(y, x);
                break;
            case GeoCrsKind.UtmNorth:
            case GeoCrsKind.UtmSouth:
                resolved = ProjectUtm(crs, x, y);
                break;
            default:
                return (false);
        }

        // Projection can return out-of-range values far from the zone, so the result is checked
        // before being reported.
        if (resolved.IsValid == false) { return (false); }
        point = resolved;
        return (true);
    }

    /// <summary>Projects one UTM easting/northing into latitude/longitude using the CRS's zone and hemisphere.</summary>
    private static GeoPoint ProjectUtm(GeoCrs crs, double easting, double northing) {
        UtmProjection.ToLatitudeLongitude(easting, northing, crs.UtmZone, crs.Kind == GeoCrsKind.UtmNorth, out double latitude, out double longitude);
        return (new GeoPoint(latitude, longitude));
    }
}
