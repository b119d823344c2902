namespace XView.App;

/// <summary>The map service a coordinate is opened in.</summary>
public enum GeoMapService
{
    /// <summary>
    /// The map service a coordinate is opened in, passed to OpenGeoInMap.
    /// </summary>
    Google,
    Naver,
    Kakao
}
