namespace XView.Render.Viewport;

/// <summary>
/// 화면 회전.
/// </summary>
public enum QuarterTurn
{
    /// <summary>
    /// The values count quarter turns clockwise, from 0 to 3.
    /// </summary>
    None = 0,
    Clockwise90 = 1,
    Half180 = 2,
    Clockwise270 = 3,
}
