using XView.Core.Geo;

namespace XView.App.Rendering;

/// <summary>
/// 좌표 찾기 결과를 화면에 보일 한 줄로 바꾼다.
/// 좌표 참조가 없으면 줄을 내지 않는다.
/// </summary>
internal static class ViewportCoordinateLine
{
    private const string UnknownReason = "좌표 — 이 자리의 좌표를 내지 못했습니다";

    public static string? Describe(in GeoReference geo, GeoPickResult result, in GeoPoint point, out bool isAnswer)
    {
        isAnswer = false;
        // Returns null when there is no georeference, so no line is shown at all.
        if (!geo.IsKnown)
        {
            return null;
        }

        if (result is GeoPickResult.Located)
        {
            isAnswer = true;
            return GeoText.MenuLabel(point, geo.Crs);
        }

        // Falls back to the generic text when a result has no specific reason text.
        return GeoText.Reason(result) ?? UnknownReason;
    }
}
