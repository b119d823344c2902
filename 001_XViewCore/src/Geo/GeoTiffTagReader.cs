using BitMiracle.LibTiff.Classic;

namespace XView.Core.Geo;

using System;
using XView.Core.Codecs;

/// <summary>
/// Reads the georeferencing tags — `GeoPixelScale`, `GeoTiePoints`, `GeoTransformationMatrix`
/// and `GeoKeyDirectory` — out of an already-open libtiff `TIFF` handle into a
/// <see cref="GeoReference"/>.
/// </summary>
/// <remarks>
/// This takes a `TIFF` handle rather than opening the file by path so the caller can make the
/// same single open serve this and any other read of the same file.
/// </remarks>
internal static class GeoTiffTagReader {

    // GeoTIFF tag numbers.
    private const TiffTag ModelPixelScaleTag = (TiffTag)33550;
    private const TiffTag ModelTiepointTag = (TiffTag)33922;
    private const TiffTag ModelTransformationTag = (TiffTag)34264;
    private const TiffTag GeoKeyDirectoryTag = (TiffTag)34735;

    // GeoTIFF GeoKey ids (OGC 19-008 / GeoTIFF 1.0).
    private const int ModelTypeKey = 1024;
    private const int RasterTypeKey = 1025;
    private const int GeographicTypeKey = 2048;
    private const int AngularUnitsKey = 2054;
    private const int ProjectedCsTypeKey = 3072;
    private const int LinearUnitsKey = 3076;

    // Well-known EPSG codes for the values above.
    private const int Wgs84GeographicEpsg = 4326;
    private const int DegreeUnitEpsg = 9102;
    private const int MetreUnitEpsg = 9001;

    // GeoTIFF ModelTypeGeographic / RasterPixelIsPoint values.
    private const int ModelTypeGeographic = 2;
    private const int RasterTypePoint = 2;

    /// <summary>
    /// Reads a georeference out of `tif`, positioned wherever its caller left it.
    /// </summary>
    /// <param name="tif">An open `TIFF` handle.</param>
    /// <returns>The reference, or <see cref="GeoReference.None"/> when none is present or none is supported.</returns>
    public static GeoReference Read(Tiff tif) {
        ArgumentNullException.ThrowIfNull(tif);

        // The CRS is read first so an unsupported one is refused before any affine tags are
        // parsed.
        GeoCrs crs = ReadCrs(tif, out bool pixelIsArea);
        if (crs.IsSupported == false) { return (GeoReference.None); }

        GeoReference georef = ReadAffine(tif, crs, pixelIsArea);
        // A degenerate affine is reported as None, never as a half-usable reference.
        return ((georef.IsKnown) ? (georef) : (GeoReference.None));
    }

    /// <summary>
    /// Reads the GeoKey directory, returning the supported CRS it names — or <see cref="GeoCrs.Unsupported"/>
    /// when the file names one this reader cannot interpret (an unusual projection, a non-metre
    /// linear unit, …) or holds no GeoKey directory at all.
    /// </summary>
    private static GeoCrs ReadCrs(Tiff tif, out bool pixelIsArea) {
        // Area is the default whenever RasterTypeKey is absent; only the explicit point value
        // switches it off.
        pixelIsArea = true;

        if (TryReadShorts(tif, GeoKeyDirectoryTag, out ushort[] keyDirectory) == false) {
            return (GeoCrs.Unsupported);
        }

        var keys = (ReadOnlySpan<ushort>)keyDirectory;

        if (GeoKeyDirectory.TryGetValue(keys, RasterTypeKey, out int rasterType)) {
            pixelIsArea = (rasterType != RasterTypePoint);
        }

        // A projected CRS key wins over the model type key, so a file carrying both is treated as
        // projected.
        if (GeoKeyDirectory.TryGetValue(keys, ProjectedCsTypeKey, out int projectedCs)) {
            // A projected CRS naming any linear unit other than the metre is declined rather than
            // silently read as metres.
            if (GeoKeyDirectory.TryGetValue(keys, LinearUnitsKey, out int linearUnits) && (linearUnits != MetreUnitEpsg)) {
                return (GeoCrs.Unsupported);
            }
            return (GeoCrs.FromProjectedEpsg(projectedCs));
        }

        if (GeoKeyDirectory.TryGetValue(keys, ModelTypeKey, out int modelType) == false || modelType != ModelTypeGeographic) {
            return (GeoCrs.Unsupported);
        }
        if (GeoKeyDirectory.TryGetValue(keys, GeographicTypeKey, out int geographicType) == false || geographicType != Wgs84GeographicEpsg) {
            return (GeoCrs.Unsupported);
        }
        // A missing AngularUnitsKey is accepted as degrees; only an explicit other unit is
        // refused.
        if (GeoKeyDirectory.TryGetValue(keys, AngularUnitsKey, out int angularUnits) && angularUnits != DegreeUnitEpsg) {
            // A geographic CRS whose angular unit is not the degree unit this codebase's model
            // coordinates are expressed in is declined rather than silently mis-scaled.
            return (GeoCrs.Unsupported);
        }

        return (GeoCrs.Wgs84);
    }

    /// <summary>
    /// Reads the affine the tags express, preferring `ModelPixelScaleTag`+`ModelTiepointTag` and
    /// falling back to `GeoTransformationMatrix` when that pair is absent or unusable.
    /// </summary>
    private static GeoReference ReadAffine(Tiff tif, GeoCrs crs, bool pixelIsArea) {
        // Both scales must be strictly positive, or the pair is skipped in favour of the matrix.
        // The sign is restored in FromScaleAndTiePoint, so a file storing a negative Y scale falls
        // through.
        if (TryReadDoubles(tif, ModelPixelScaleTag, out double[] scale) && (scale.Length >= 2) && TryReadDoubles(tif, ModelTiepointTag, out double[] tie) && (tie.Length >= 6) && (scale[0] > 0) && (scale[1] > 0)) {
            // Tie layout: [I, J, K, X, Y, Z] — this reader works in 2D throughout.
            return (GeoReference.FromScaleAndTiePoint(scale[0], scale[1], tie[0], tie[1], tie[3], tie[4], crs, pixelIsArea));
        }

        if (TryReadDoubles(tif, ModelTransformationTag, out double[] matrix)) {
            return (GeoReference.FromTransformation(matrix, crs, pixelIsArea));
        }

        return (GeoReference.None);
    }

    /// <summary>Reads a custom tag's values as doubles, or reports an empty result when the tag is absent or unexpected.</summary>
    private static bool TryReadDoubles(Tiff tif, TiffTag tag, out double[] values) {
        if (TryReadLastField(tif, tag, out FieldValue field)) {
            var doubles = field.ToDoubleArray();
            if ((doubles != null) && (doubles.Length > 0)) {
                values = doubles;
                return (true);
            }
        }
        values = Array.Empty<double>();
        return (false);
    }

    /// <summary>Reads the GeoKey directory as unsigned shorts — it is a SHORT array on disk, always non-negative.</summary>
    private static bool TryReadShorts(Tiff tif, TiffTag tag, out ushort[] values) {
        if (TryReadLastField(tif, tag, out FieldValue field)) {
            var shorts = field.ToShortArray();
            if ((shorts != null) && (shorts.Length > 0)) {
                values = new ushort[shorts.Length];
                for (int i = 0 ; i < shorts.Length ; i += 1) {
                    // unchecked reinterprets the signed shorts libtiff returns, so a key value
                    // such as 40000 survives instead of reading as negative.
                    values[i] = unchecked((ushort)shorts[i]);
                }
                return (true);
            }
        }
        values = Array.Empty<ushort>();
        return (false);
    }

    /// <summary>
    /// Reads the last of the field values libtiff returns for `tag` from the current directory.
    /// </summary>
    private static bool TryReadLastField(Tiff tif, TiffTag tag, out FieldValue field) {
        FieldValue[]? found = tif.GetField(tag);
        if ((found != null) && (found.Length > 0)) {
            // When libtiff returns several values for a tag, the last one is the field data
            // itself.
            field = found[found.Length - 1];
            return (true);
        }
        field = default!;
        return (false);
    }
}
