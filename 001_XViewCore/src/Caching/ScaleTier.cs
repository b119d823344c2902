namespace XView.Core.Caching;

/// <summary>
/// A quantized source-side downsample denominator.
/// </summary>
/// <remarks>
/// Tiers are finite so the cache key cannot vary continuously with zoom; JPEG DCT natively decodes
/// at 1/1, 1/2, 1/4 and 1/8.
/// </remarks>
internal enum ScaleTier : byte
{
    /// <summary>1/8 of the full-resolution long edge — the smallest decode.</summary>
    Eighth = 1,

    /// <summary>1/4 of the full-resolution long edge.</summary>
    Quarter = 2,

    /// <summary>1/2 of the full-resolution long edge.</summary>
    Half = 4,

    /// <summary>Full-resolution long edge — the highest decode, never LOD downsampled.</summary>
    Full = 8,
}
