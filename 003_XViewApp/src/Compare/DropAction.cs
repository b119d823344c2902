namespace XView.App.Compare;

/// <summary>
/// What to do with a set of dropped or associated paths: show a comparison,
/// or open the viewer.
/// </summary>
public enum DropAction
{
    /// <summary>
    /// The choice made for dropped or associated paths.
    /// </summary>
    Open,
    Compare
}
