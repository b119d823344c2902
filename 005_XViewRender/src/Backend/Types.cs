/*
 * Enums selecting texture sampling quality and which placeholder replaces a texture.
 */
namespace XView.Render.Backend;

public enum InterpolationQuality
{
    NearestNeighbor,
    Linear,
    Cubic,
    HighQualityCubic,
}

public enum PlaceholderKind
{
    None,
    Unknown,
    Skeleton,
    Spinner,
    Thumbnail,
    Evicted,
    Error,
}
