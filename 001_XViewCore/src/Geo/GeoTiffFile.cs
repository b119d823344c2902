using BitMiracle.LibTiff.Classic;

namespace XView.Core.Geo;

using System;
using System.IO;
using XView.Core.Codecs;

/// <summary>
/// Reads the <see cref="GeoReference"/> out of a GeoTIFF file, on one open of the file,
/// through LibTiff.Net.
/// </summary>
public static class GeoTiffFile {

    /// <summary>
    /// Points the process-wide libtiff warning/error handlers at a no-op, once.
    /// </summary>
    static GeoTiffFile() {
        // This runs before the first Read, so libtiff warnings on malformed files never reach the
        // console or throw through the handler.
        TiffQuietErrorHandler.Install();
    }

    /// <summary>
    /// Reads `path`'s GeoTIFF tags into a <see cref="GeoReference"/>.
    /// </summary>
    /// <param name="path">The file to read.</param>
    /// <returns>The reference, or <see cref="GeoReference.None"/> when the file holds no usable one.</returns>
    public static GeoReference Read(string path) {
        ArgumentException.ThrowIfNullOrEmpty(path);
        try {
            using Tiff? tif = Tiff.Open(path, "r");
            return ((tif == null) ? (GeoReference.None) : (GeoTiffTagReader.Read(tif)));
        }
        catch (Exception ex) when ((ex is IOException) || (ex is UnauthorizedAccessException)) {
            return (GeoReference.None);
        }
    }
}
