namespace XView.Core.Geo;

/// <summary>
/// A place as <c>lat / lon</c>, the order a place reference text is written in,
/// in decimal degrees; west and south are negative.
/// </summary>
/// <remarks>
/// The named fields are the whole point of this type: a bare tuple's latitude sits
/// in its first slot, which is <see cref="Longitude"/> in every library that takes
/// the pair in the other order.
/// </remarks>
public readonly record struct GeoPoint(double Latitude, double Longitude)
{
    /// <summary>
    /// No point at all: the value a surface treats as "copy nothing" rather than
    /// as a place.
    /// </summary>
    public static GeoPoint None => new(double.NaN, double.NaN);

    /// <summary>
    /// Whether both coordinates are finite and inside the earth's range.
    /// </summary>
    /// <remarks>
    /// NaN fails <c>double.IsFinite</c>, so an unknown coordinate is caught here
    /// rather than slipping past a plain range test, which NaN also fails but
    /// only by accident.
    /// </remarks>
    public bool IsValid =>
        double.IsFinite(Latitude)
        && double.IsFinite(Longitude)
        && Latitude is >= -90 and <= 90
        && Longitude is >= -180 and <= 180;
}
