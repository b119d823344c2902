using System;
using System.Globalization;
using XView.App.Rendering;
using XView.Core.Geo;

namespace XView.App;

/// <summary>
/// Korean names for a geo pick's outcome and for coordinates — the reason stated
/// plainly, not a blank bubble.
/// </summary>
internal static class GeoText
{
	/// <summary>
	/// Six decimals is about 0.1 m of latitude, enough for a point picked from an image.
	/// </summary>
	private const string CoordinateFormat = "F6";

	/// <summary>A latitude / longitude pair, six decimals ("37.489123, 127.032456").</summary>
	public static string Coordinate(GeoPoint point)
	{
		// Coordinates always use the invariant culture so the decimal separator stays '.' and the
		// ", " between them is never confused with a decimal comma.
		return string.Create(CultureInfo.InvariantCulture, $"{point.Latitude.ToString(CoordinateFormat, CultureInfo.InvariantCulture)}, {point.Longitude.ToString(CoordinateFormat, CultureInfo.InvariantCulture)}");
	}

	/// <summary>"37.489123, 127.032456  (WGS 84)" — the loupe card line.</summary>
	public static string MenuLabel(GeoPoint point, GeoCrs crs)
	{
		return string.Create(CultureInfo.InvariantCulture, $"{Coordinate(point)}  ({crs.DisplayName})");
	}

	/// <summary>Null for a success (the card shows the coordinate instead).</summary>
	public static string? Reason(GeoPickResult result)
	{
		return result switch
		{
			GeoPickResult.NoPointer => "좌표 — 마우스 포인터가 그림 칸 위에 있을 때만 알려 드립니다",
			GeoPickResult.NoCursor => "좌표 — 마우스 자리를 읽지 못했습니다 (다시 눌러 보세요)",
			GeoPickResult.NoFrame => "좌표 — 그림이 화면에 뜬 뒤에 알려 드립니다",
			GeoPickResult.Rotated => "좌표 — 회전을 되돌린 뒤에 알려 드립니다",
			GeoPickResult.Outside => "좌표 — 그림 바깥을 누르셨습니다",
			GeoPickResult.Unprojectable => "좌표 — 이 자리는 좌표계 밖입니다",
			_ => null,
		};
	}

	/// <summary>The fixed (non-configurable) query URL for a picked point on the
	/// chosen <see cref="GeoMapService"/>. Culture-invariant coordinates.</summary>
	public static string MapUrl(GeoMapService service, GeoPoint point, string label)
	{
		string lat = point.Latitude.ToString(CoordinateFormat, CultureInfo.InvariantCulture);
		string lon = point.Longitude.ToString(CoordinateFormat, CultureInfo.InvariantCulture);
		return service switch
		{
			GeoMapService.Naver => string.Create(CultureInfo.InvariantCulture, $"https://map.naver.com/p/search/{Uri.EscapeDataString(lat + "," + lon)}"),
			GeoMapService.Kakao => string.Create(CultureInfo.InvariantCulture, $"https://map.kakao.com/link/map/{Uri.EscapeDataString(label)},{lat},{lon}"),
			_ => string.Create(CultureInfo.InvariantCulture, $"https://www.google.com/maps/search/?api=1&query={lat},{lon}"),
		};
	}
}
