namespace XView.Render.Layout;

/// <summary>
/// The rules that pair pages into spreads. Two paginations with the same
/// options pair the same pages.
/// </summary>
public readonly record struct SpreadOptions(
    bool CoverAlone,
    bool ShiftByOne,
    bool AllowSpanningPair)
{
    /// <summary>
    /// Covers alone, <see cref="ShiftByOne"/> off, <see cref="AllowSpanningPair"/>
    /// off.
    /// </summary>
    public static SpreadOptions Default => new(CoverAlone: true, ShiftByOne: false, AllowSpanningPair: false);
}
