using BitMiracle.LibTiff.Classic;

namespace XView.Core.Geo;

using System;

/// <summary>
/// Writes the <see cref="GeoReference"/>'s georeferencing tags — `GeoPixelScale` +
/// `GeoTiePoints`, or `GeoTransformationMatrix` when there is shear, and always a
/// `GeoKeyDirectory` naming the CRS — onto an open libtiff `TIFF` handle.
/// </summary>
/// <remarks>
/// This takes a `TIFF` handle rather than a `path` so an already-open write handle can carry
/// the tags without opening the same file twice. Only geographic WGS 84 and CRSs with a
/// projected EPSG code are written (see <see cref="GeoCrs"/>).
/// </remarks>
internal static class GeoTiffTagWriter {

    private const short DirectoryVersion = 1;
    private const short KeyRevision = 1;
    private const short MinorRevision = 0;
    private const short ModelTypeProjected = 1;
    private const short ModelTypeGeographic = 2;

    // GeoTIFF tag numbers.
    private const TiffTag ModelPixelScaleTag = (TiffTag)33550;
    private const TiffTag ModelTiepointTag = (TiffTag)33922;
    private const TiffTag ModelTransformationTag = (TiffTag)34264;
    private const TiffTag GeoKeyDirectoryTag = (TiffTag)34735;

    // libtiff's marker for a variable-length field.
    private const short VariableCount = -1;

    /// <summary>
    /// Writes `reference` onto `tif`'s current, fresh directory.
    /// </summary>
    /// <returns>
    /// True when written; false when `reference` is unknown or names a CRS this does not support —
    /// in which case nothing was touched and the caller keeps the file georeference-free rather
    /// than written with invented placement.
    /// </returns>
    public static bool Write(Tiff tif, in GeoReference reference) {
        ArgumentNullException.ThrowIfNull(tif);

        // Nothing is registered or written for an unusable reference, so the directory stays free
        // of Geo tags.
        if (reference.IsKnown == false) { return (false); }

        short[]? keyDirectory = BuildKeyDirectory(in reference);
        if (keyDirectory == null) { return (false); }

        // The custom tags must be merged into the field table before SetField, otherwise libtiff
        // does not know their type.
        Register(tif);
        WriteAffine(tif, in reference);
        // The count is passed explicitly because the fields are registered as variable length.
        tif.SetField(GeoKeyDirectoryTag, keyDirectory.Length, keyDirectory);
        return (true);
    }

    /// <summary>Merges the four custom GeoTIFF tags into the handle's field table.</summary>
    private static void Register(Tiff tif) {
        var fields = new TiffFieldInfo[] {
            Custom(ModelPixelScaleTag, TiffType.DOUBLE, "GeoPixelScale"),
            Custom(ModelTiepointTag, TiffType.DOUBLE, "GeoTiePoints"),
            Custom(ModelTransformationTag, TiffType.DOUBLE, "GeoTransformationMatrix"),
            Custom(GeoKeyDirectoryTag, TiffType.SHORT, "GeoKeyDirectory"),
        };
        tif.MergeFieldInfo(fields, fields.Length);
    }

    private static TiffFieldInfo Custom(TiffTag tag, TiffType type, string name) {
        return (new TiffFieldInfo(tag, VariableCount, VariableCount, type, FieldBit.Custom, true, true, name));
    }

    /// <summary>
    /// Writes the pixel-scale + tiepoint pair when `reference` is axis-aligned north-up,
    /// otherwise falls back to the full 4x4 transformation matrix the reader then reads back
    /// through the shear-preserving `FromTransformation` path.
    /// </summary>
    private static void WriteAffine(Tiff tif, in GeoReference reference) {
        // Only a reference with positive X scale, negative Y scale and no shear fits the
        // scale-plus-tiepoint form; anything else, including south-up, goes to the matrix.
        if ((reference.ShearX == 0) && (reference.ShearY == 0) && (reference.ScaleX > 0) && (reference.ScaleY < 0)) {
            // The stored pixel scale is positive, and the reader negates Y back. The Z scale is 0
            // because the writer is 2D only.
            var scale = new[] { reference.ScaleX, -reference.ScaleY, 0d };
            // Tie point pairs pixel (0, 0) with the model origin.
            var tie = new[] { 0d, 0d, 0d, reference.OriginX, reference.OriginY, 0d };
            tif.SetField(ModelPixelScaleTag, scale.Length, scale);
            tif.SetField(ModelTiepointTag, tie.Length, tie);
            return;
        }

        var matrix = new[] {
            reference.ScaleX, reference.ShearX, 0d, reference.OriginX,
            reference.ShearY, reference.ScaleY, 0d, reference.OriginY,
            0d, 0d, 0d, 0d,
            0d, 0d, 0d, 1d,
        };
        tif.SetField(ModelTransformationTag, matrix.Length, matrix);
    }

    /// <summary>
    /// Builds the GeoKeyDirectory value array for `reference`'s CRS, or null when that CRS is one
    /// this writer does not support (no projected EPSG code).
    /// </summary>
    private static short[]? BuildKeyDirectory(in GeoReference reference) {
        // GeoTIFF RasterPixelIsArea = 1, RasterPixelIsPoint = 2.
        short rasterType = (short)((reference.PixelIsArea) ? (1) : (2));

        // Key ids: 1024 ModelType, 1025 RasterType, 2048 GeographicType, 2054 AngularUnits,
        // 3072 ProjectedCsType, 3076 LinearUnits; EPSG 4326 WGS 84, 9102 degree, 9001 metre.
        if (reference.Crs.Kind == GeoCrsKind.Wgs84Geographic) {
            // Header: version 1, revision 1.0, 4 keys. Each key is id, location 0 (value inline),
            // count 1, value.
            return (new short[] {
                DirectoryVersion, KeyRevision, MinorRevision, 4,
                1024, 0, 1, ModelTypeGeographic,
                1025, 0, 1, rasterType,
                2048, 0, 1, 4326,
                2054, 0, 1, 9102,
            });
        }

        // Only CRSs with a projected EPSG code can be written; zero signals none.
        int projectedEpsg = reference.Crs.ProjectedEpsg;
        if (projectedEpsg == 0) { return (null); }

        return (new short[] {
            DirectoryVersion, KeyRevision, MinorRevision, 4,
            1024, 0, 1, ModelTypeProjected,
            1025, 0, 1, rasterType,
            3072, 0, 1, (short)projectedEpsg,
            3076, 0, 1, 9001,
        });
    }
}
