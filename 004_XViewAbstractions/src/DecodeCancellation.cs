/*
 * Names the boundary at which a decode may stop for cancellation.
 */
namespace XView.Abstractions;

/// <summary>취소 경계다.</summary>
public enum DecodeCancellation
{
    None,
    Scanline,
    Tile
}
