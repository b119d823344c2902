namespace XView.Native;

/// <summary>
/// The part of a monitor's DEVMODE a rotation changes: the orientation (DMDO_DEFAULT 0 to
/// DMDO_270 3) and the size in pixels, which swaps with every quarter turn.
/// </summary>
public readonly record struct DisplayMode(uint Orientation, uint PelsWidth, uint PelsHeight);
