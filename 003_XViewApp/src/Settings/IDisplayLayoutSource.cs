namespace XView.App.Settings;

/// <summary>Supplies the work areas of the connected displays.</summary>
public interface IDisplayLayoutSource
{
    /// <summary>
    /// Supplies one entry per connected display, used to keep a restored placement on screen.
    /// </summary>
    IReadOnlyList<DisplayWorkArea> GetWorkAreas();
}
