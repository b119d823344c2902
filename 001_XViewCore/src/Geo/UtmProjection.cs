namespace XView.Core.Geo;

using System;

/// <summary>
/// The inverse <b>Transverse Mercator</b> projection — UTM's projection (Snyder, "Map Projections
/// — A Working Manual," USGS Professional Paper 1395) — converting a Universal Transverse
/// Mercator easting/northing back to WGS 84 latitude/longitude, implemented here natively (no
/// GDAL, no external library).
/// </summary>
public static class UtmProjection {

    // WGS 84 ellipsoid parameters and the standard UTM definition constants.
    private const double SemiMajorAxis = 6378137.0;
    private const double InverseFlattening = 298.257223563;
    private const double ScaleFactor = 0.9996;
    private const double FalseEasting = 500000.0;
    private const double SouthernFalseNorthing = 10000000.0;

    /// <summary>WGS 84 first eccentricity squared, derived once from the inverse flattening.</summary>
    private static readonly double EccentricitySquared = (2 * (1 / InverseFlattening)) - ((1 / InverseFlattening) * (1 / InverseFlattening));

    /// <summary>WGS 84 second eccentricity squared: e'^2 = e^2 / (1 − e^2).</summary>
    private static readonly double SecondEccentricitySquared = EccentricitySquared / (1 - EccentricitySquared);

    /// <summary>The central meridian, in degrees, of a UTM zone (1–60) — each zone is 6° wide, centred at its own multiple-of-6° meridian offset by 3°.</summary>
    public static double CentralMeridianOf(int zone) {
        // Example: zone 1 gives -177 and zone 31 gives 3, the centre of each 6° band.
        return ((zone * 6) - 183);
    }

    /// <summary>
    /// Converts one UTM easting/northing (in metres) in a given zone and hemisphere back to WGS 84
    /// latitude/longitude in degrees.
    /// </summary>
    /// <param name="easting">The easting, in metres.</param>
    /// <param name="northing">The northing, in metres, measured from the equator (northern) or from the southern false northing (10 000 000 m).</param>
    /// <param name="zone">The UTM zone, 1–60.</param>
    /// <param name="isNorthernHemisphere">True for the northern hemisphere (northing measured directly from the equator), false for the southern (10 000 000 m false northing already added).</param>
    /// <param name="latitude">The resulting geodetic latitude in degrees.</param>
    /// <param name="longitude">The resulting geodetic longitude in degrees.</param>
    public static void ToLatitudeLongitude(double easting, double northing, int zone, bool isNorthernHemisphere, out double latitude, out double longitude) {
        double x = easting - FalseEasting;
        // The southern false northing is removed so that y is signed distance from the equator.
        double y = (isNorthernHemisphere) ? (northing) : (northing - SouthernFalseNorthing);

        double e = EccentricitySquared;
        double eSecond = SecondEccentricitySquared;

        // Footpoint latitude — the latitude whose meridian distance from the equator equals M.
        double m = y / ScaleFactor;
        double meridianN = SemiMajorAxis * (1 - (e / 4) - ((3 * e * e) / 64) - ((5 * e * e * e) / 256));
        double mu = m / meridianN;

        // This is e1 from the footpoint series; it is small (about 0.0017 for WGS 84), so terms up
        // to e1^4 are enough.
        double ep = (1 - Math.Sqrt(1 - e)) / (1 + Math.Sqrt(1 - e));
        double ep2 = ep * ep;
        double ep3 = ep2 * ep;
        double ep4 = ep3 * ep;
        double latitude1 = mu + ((3 * ep / 2) - (27 * ep3 / 32)) * Math.Sin(2 * mu) +
                         ((21 * ep2 / 16) - (55 * ep4 / 32)) * Math.Sin(4 * mu) +
                         ((151 * ep3 / 96) * Math.Sin(6 * mu)) +
                         ((1097 * ep4 / 512) * Math.Sin(8 * mu));

        double sinLat1 = Math.Sin(latitude1);
        double cosLat1 = Math.Cos(latitude1);
        double tanLat1 = Math.Tan(latitude1);
        double c1 = eSecond * cosLat1 * cosLat1;
        double t1 = tanLat1 * tanLat1;
        double nuDenominator = 1 - (e * sinLat1 * sinLat1);
        double nu = SemiMajorAxis / Math.Sqrt(nuDenominator);
        double rho = SemiMajorAxis * (1 - e) / (nuDenominator * Math.Sqrt(nuDenominator));

        // Dividing by nu times the scale factor expresses the easting as a dimensionless offset
        // from the central meridian. The series below converge only while this stays small, that
        // is near the zone.
        double d = x / (nu * ScaleFactor);
        double d2 = d * d;
        double d3 = d2 * d;
        double d4 = d3 * d;
        double d5 = d4 * d;
        double d6 = d5 * d;

        double latitudeRadians = latitude1 - ((nu * tanLat1 / rho) * ((d2 / 2) - ((5 + (3 * t1) + (10 * c1) - (4 * c1 * c1) - (9 * eSecond)) * d4 / 24) + ((61 + (90 * t1) + (298 * c1) + (45 * t1 * t1) - (252 * eSecond) - (3 * c1 * c1)) * d6 / 720)));
        // Dividing by cos of the footpoint latitude blows up at the poles, which the validity
        // check in the locator then rejects.
        double longitudeRadians = (d - ((1 + (2 * t1) + c1) * d3 / 6) + ((5 - (2 * c1) + (28 * t1) - (3 * c1 * c1) + (8 * eSecond) + (24 * t1 * t1)) * d5 / 120)) / cosLat1;

        latitude = double.RadiansToDegrees(latitudeRadians);
        // The longitude offset is relative to the zone's central meridian, so a wrong zone shifts
        // the result by multiples of 6°.
        longitude = CentralMeridianOf(zone) + double.RadiansToDegrees(longitudeRadians);
    }
}
