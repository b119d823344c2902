namespace XView.App.Settings;

/// <summary>한 디스플레이의 작업 영역(작업 표시줄 제외)과 그 배율.</summary>
/// <param name="DpiScale">1.0 = 96 DPI; NaN when the monitor's DPI could not be read.</param>
public readonly record struct DisplayWorkArea(PixelRect WorkArea, double DpiScale, bool IsPrimary)
{
    public bool HasKnownScale => IsKnownScale(DpiScale);

    /// <summary>A usable scale is finite and positive; NaN and 0 mean "not measured".</summary>
    public static bool IsKnownScale(double scale) => double.IsFinite(scale) && scale > 0;
}
