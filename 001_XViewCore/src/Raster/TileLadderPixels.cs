using System.Collections.Generic;

namespace XView.Core.Raster;

/// <summary>
/// A tile's encodings through the recompression ladder. The ladder is quality, then
/// Deflate. Original is the source crop, standing in for lossless — every later step is
/// measured against it.
/// </summary>
internal sealed record TileLadderPixels(byte[] Original, IReadOnlyList<byte[]> Steps);
