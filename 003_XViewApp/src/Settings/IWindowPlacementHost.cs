namespace XView.App.Settings;

/// <summary>The window whose placement is captured and restored.</summary>
public interface IWindowPlacementHost
{
    /// <summary>
    /// Capture reads the current placement; Apply restores one and takes it by reference.
    /// </summary>
    WindowSnapshot Capture();

    void Apply(in WindowPlacement placement);
}
