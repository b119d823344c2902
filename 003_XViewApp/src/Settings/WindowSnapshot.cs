namespace XView.App.Settings;

/// <summary>
/// One point-in-time read of the window's placement: where it is, in what state, at which scale.
/// </summary>
public readonly record struct WindowSnapshot(PixelRect Bounds, WindowShowState State, double DpiScale);
