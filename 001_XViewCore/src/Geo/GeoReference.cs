namespace XView.Core.Geo;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// The georeferencing of one open image: a six-parameter affine transformation from pixel
/// coordinates to model (CRS) coordinates, plus the CRS itself and the pixel-origin convention.
/// </summary>
/// <remarks>
/// <para>
/// The transformation is stored as the affine coefficients (NOT as the three-tie-point triple),
/// because GeoTIFF can carry a full affine while TFW / PGW / MGW cannot — storing coefficients
/// means no format conversion ever has to throw the shear away.
/// </para>
/// <para>
/// Area versus point convention: the affine maps the OUTER EDGE of pixel (0, 0) to the model
/// origin, so a pixel centre (h + 0.5, v + 0.5) maps according to <see cref="PixelIsArea"/>.
/// Model units are the CRS's own — metres for a projected CRS, degrees for geographic.
/// </para>
/// </remarks>
public readonly struct GeoReference : IEquatable<GeoReference> {

    /// <param name="ScaleX">The model width of one pixel, in model units.</param>
    /// <param name="ShearX">Row rotation: how much the X model coordinate changes per pixel row.</param>
    /// <param name="OriginX">The model X of the pixel-area outer edge of pixel column 0.</param>
    /// <param name="ShearY">Column rotation: how much the Y model coordinate changes per pixel column.</param>
    /// <param name="ScaleY">The model height of one pixel, in model units — signed negative when north is up.</param>
    /// <param name="OriginY">The model Y of the pixel-area outer edge of pixel row 0.</param>
    /// <param name="Crs">The coordinate reference system that gives model units meaning.</param>
    /// <param name="PixelIsArea">True when the pixel anchor is the pixel's outer edge (the common raster default).</param>
    public GeoReference(double ScaleX, double ShearX, double OriginX, double ShearY, double ScaleY, double OriginY, GeoCrs Crs, bool PixelIsArea) {
        this.ScaleX = ScaleX;
        this.ShearX = ShearX;
        this.OriginX = OriginX;
        this.ShearY = ShearY;
        this.ScaleY = ScaleY;
        this.OriginY = OriginY;
        this.Crs = Crs;
        this.PixelIsArea = PixelIsArea;
    }

    /// <summary>The model width of one pixel, in model units.</summary>
    public double ScaleX { get; init; }

    /// <summary>Row rotation: how much the X model coordinate changes per pixel row.</summary>
    public double ShearX { get; init; }

    /// <summary>The model X of the pixel-area outer edge of pixel column 0.</summary>
    public double OriginX { get; init; }

    /// <summary>Column rotation: how much the Y model coordinate changes per pixel column.</summary>
    public double ShearY { get; init; }

    /// <summary>The model height of one pixel, in model units — signed negative when north is up.</summary>
    public double ScaleY { get; init; }

    /// <summary>The model Y of the pixel-area outer edge of pixel row 0.</summary>
    public double OriginY { get; init; }

    /// <summary>The coordinate reference system that gives model units meaning.</summary>
    public GeoCrs Crs { get; init; }

    /// <summary>True when the pixel anchor is the pixel's outer edge (the common raster default).</summary>
    public bool PixelIsArea { get; init; }

    /// <summary>An image with no georeference at all — the default, and "no" is spoken this way.</summary>
    public static GeoReference None { get; } = default;

    /// <summary>True when there is a usable affine over a supported CRS.</summary>
    public bool IsKnown {
        get {
            // A zero or non-finite determinant means the affine cannot be inverted, so a default
            // instance (all zeros) is never known even when its CRS would be supported.
            return Crs.IsSupported && double.IsFinite(Determinant) && (Determinant != 0);
        }
    }

    /// <summary>The determinant of the linear part of the affine — zero or NaN means the transform is degenerate and unusable.</summary>
    private double Determinant { get { return ((ScaleX * ScaleY) - (ShearX * ShearY)); } }

    /// <summary>Builds a north-up reference from the two scales plus one tie point — the form every PGW and MGW file uses.</summary>
    /// <param name="pixelScaleX">The (positive) model width of one pixel.</param>
    /// <param name="pixelScaleY">The (positive) height of one pixel; the negation is applied here.</param>
    /// <param name="tiePixelX">The tie point's pixel centre column.</param>
    /// <param name="tiePixelY">The tie point's pixel centre row.</param>
    /// <param name="tieModelX">The model X the tie point's pixel centre sits at.</param>
    /// <param name="tieModelY">The model Y the tie point's pixel centre sits at.</param>
    /// <param name="crs">The coordinate reference system.</param>
    /// <param name="pixelIsArea">The pixel anchor convention of the source file.</param>
    /// <returns>The reference, with zero shear and a negative Y scale.</returns>
    public static GeoReference FromScaleAndTiePoint(double pixelScaleX, double pixelScaleY, double tiePixelX, double tiePixelY, double tieModelX, double tieModelY, GeoCrs crs, bool pixelIsArea) {
        // Inverting x = OriginX + ScaleX * tiePixelX for the origin. Example: scale 2, tie pixel
        // 10 at model X 1000 gives OriginX 980. Y adds because ScaleY is stored negated, so the
        // origin row sits above the tie row.
        return new GeoReference(pixelScaleX, 0, (tieModelX - (pixelScaleX * tiePixelX)), 0, -pixelScaleY, (tieModelY + (pixelScaleY * tiePixelY)), crs, pixelIsArea);
    }

    /// <summary>Builds a reference from a GeoTIFF transformation matrix, taking just the two linear rows.</summary>
    /// <param name="matrix">A 4x4 row-major transformation matrix — 16 values.</param>
    /// <param name="crs">The coordinate reference system.</param>
    /// <param name="pixelIsArea">The pixel anchor convention.</param>
    /// <returns>The reference, or <see cref="GeoReference.None"/> when the matrix is too short.</returns>
    public static GeoReference FromTransformation(ReadOnlySpan<double> matrix, GeoCrs crs, bool pixelIsArea) {
        // A short or empty matrix gives None, whose zero determinant makes IsKnown false further
        // on.
        if (matrix.Length < 16) { return (None); }
        // Row-major 4x4 indices: 0, 1, 3 are row 0 (a, b, translation) and 4, 5, 7 are row 1.
        // Index 2 and 6 (Z terms) and rows 2 and 3 are ignored, so a 3D matrix reads as its 2D
        // part.
        return new GeoReference(matrix[0], matrix[1], matrix[3], matrix[4], matrix[5], matrix[7], crs, pixelIsArea);
    }

    /// <summary>Applies the affine to a pixel coordinate, producing a model coordinate in this reference's CRS units.</summary>
    /// <remarks>
    /// The pixel coordinate is treated as a cell reference: `0.0` is the top-left EDGE of pixel
    /// column `0`. A pixel-area reference uses that edge directly, whereas a pixel-centre
    /// reference places `pixelX = 0.0` at the centre, half a pixel away. The conventional
    /// cell-centre sample is `pixelX + 0.5`.
    /// </remarks>
    /// <param name="pixelX">The horizontal pixel cell reference.</param>
    /// <param name="pixelY">The vertical pixel cell reference.</param>
    /// <param name="x">The model X result in the CRS's own units.</param>
    /// <param name="y">The model Y result in the CRS's own units.</param>
    public void ToModel(double pixelX, double pixelY, out double x, out double y) {
        // Point-convention references shift by half a pixel so that 0.0 lands on the pixel centre.
        // Example: pixelX 0.5 with PixelIsArea false samples 0.0, the tie-point centre itself.
        double ha = (PixelIsArea) ? (0d) : (-0.5d);
        double pi = pixelX + ha;
        double pj = pixelY + ha;
        // ShearX scales the row index and ShearY the column index, matching the matrix layout read
        // by FromTransformation.
        x  = ((ScaleX * pi) + (ShearX * pj)) + OriginX;
        y  = ((ShearY * pi) + (ScaleY * pj)) + OriginY;
    }

    /// <summary>Prints the members of a record struct.</summary>
    private bool PrintMembers(StringBuilder builder) {
        builder.Append("ScaleX = ");
        builder.Append(ScaleX.ToString());
        builder.Append(", ShearX = ");
        builder.Append(ShearX.ToString());
        builder.Append(", OriginX = ");
        builder.Append(OriginX.ToString());
        builder.Append(", ShearY = ");
        builder.Append(ShearY.ToString());
        builder.Append(", ScaleY = ");
        builder.Append(ScaleY.ToString());
        builder.Append(", OriginY = ");
        builder.Append(OriginY.ToString());
        builder.Append(", Crs = ");
        builder.Append(Crs.ToString());
        builder.Append(", PixelIsArea = ");
        builder.Append(PixelIsArea.ToString());
        builder.Append(", IsKnown = ");
        builder.Append(IsKnown.ToString());
        return (true);
    }

    public override string ToString() {
        var text = new StringBuilder();
        text.Append("GeoReference");
        text.Append(" { ");
        // PrintMembers always returns true, so a space always precedes the closing brace.
        if (PrintMembers(text)) {
            text.Append(' ');
        }
        text.Append('}');
        return (text.ToString());
    }

    public static bool operator !=(GeoReference left, GeoReference right) {
        return ((left == right) == false);
    }

    public static bool operator ==(GeoReference left, GeoReference right) {
        return (left.Equals(right));
    }

    /// <summary>Calculates the hash code for the current object.</summary>
    public override int GetHashCode() {
        // Every field that Equals compares goes into the hash, so equal values hash the same.
        // Doubles compare through EqualityComparer, so NaN equals NaN here, unlike the == operator
        // on double.
        return ((((((EqualityComparer<double>.Default.GetHashCode(ScaleX) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(ShearX)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(OriginX)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(ShearY)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(ScaleY)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(OriginY)) * -1521134295 + EqualityComparer<GeoCrs>.Default.GetHashCode(Crs)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(PixelIsArea);
    }

    /// <summary>Indicates whether this instance and a specified object are equal.</summary>
    /// <param name="obj">Another object to compare to.</param>
    /// <returns><see langword="true"/> if <paramref name="obj" /> and this instance are the same type and represent the same value; otherwise, <see langword="false"/>.</returns>
    public override bool Equals(object? obj) {
        return (obj is GeoReference other && this.Equals(other));
    }

    /// <summary>Indicates whether the current object is equal to another object of the same type.</summary>
    /// <param name="other">An object to compare with this object.</param>
    /// <returns><see langword="true"/> if the current object is equal to the <paramref name="other" /> parameter; otherwise, <see langword="false"/>.</returns>
    public bool Equals(GeoReference other) {
        // Each field is compared by value, including Crs and PixelIsArea. Two references with the
        // same affine but a different anchor convention are therefore not equal.
        return ((((((((EqualityComparer<double>.Default.Equals(ScaleX, other.ScaleX)) && (EqualityComparer<double>.Default.Equals(ShearX, other.ShearX))) && (EqualityComparer<double>.Default.Equals(OriginX, other.OriginX))) && (EqualityComparer<double>.Default.Equals(ShearY, other.ShearY))) && (EqualityComparer<double>.Default.Equals(ScaleY, other.ScaleY))) && (EqualityComparer<double>.Default.Equals(OriginY, other.OriginY))) && (EqualityComparer<GeoCrs>.Default.Equals(Crs, other.Crs))) && (EqualityComparer<bool>.Default.Equals(PixelIsArea, other.PixelIsArea)));
    }

    /// <summary>Deconstructs the record struct into its fields.</summary>
    /// <param name="ScaleX">The model width of one pixel, in model units.</param>
    /// <param name="ShearX">Row rotation: how much the X model coordinate changes per pixel row.</param>
    /// <param name="OriginX">The model X of the pixel-area outer edge of pixel column 0.</param>
    /// <param name="ShearY">Column rotation: how much the Y model coordinate changes per pixel column.</param>
    /// <param name="ScaleY">The model height of one pixel, in model units — signed negative when north is up.</param>
    /// <param name="OriginY">The model Y of the pixel-area outer edge of pixel row 0.</param>
    /// <param name="Crs">The coordinate reference system that gives model units meaning.</param>
    /// <param name="PixelIsArea">True when the pixel anchor is the pixel's outer edge (the common raster default).</param>
    public void Deconstruct(out double ScaleX, out double ShearX, out double OriginX, out double ShearY, out double ScaleY, out double OriginY, out GeoCrs Crs, out bool PixelIsArea) {
        ScaleX = this.ScaleX;
        ShearX = this.ShearX;
        OriginX = this.OriginX;
        ShearY = this.ShearY;
        ScaleY = this.ScaleY;
        OriginY = this.OriginY;
        Crs = this.Crs;
        PixelIsArea = this.PixelIsArea;
    }
}
