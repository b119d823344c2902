using System.Numerics;
using XView.Render.Backend;

namespace XView.Render.Viewport;

/// <summary>
/// 내용 좌표 → 창 좌표의 2D 변환 — 순수 수치 타입.
/// </summary>
public readonly record struct ViewportTransform(float Zoom, float PanX, float PanY)
{
    public static ViewportTransform Identity => new(1f, 0f, 0f);

    public float ToViewX(float contentX) => contentX * Zoom + PanX;
    public float ToViewY(float contentY) => contentY * Zoom + PanY;
    /// <summary>
    /// A zoom of zero or less would divide by zero, so 0 is returned instead of infinity or NaN.
    /// </summary>
    public float ToContentX(float viewX) => Zoom > 0f ? (viewX - PanX) / Zoom : 0f;
    public float ToContentY(float viewY) => Zoom > 0f ? (viewY - PanY) / Zoom : 0f;

    /// <summary>내용 사각형을 창 좌표로 투영한다.</summary>
    public RectF ToViewRect(float x, float y, float width, float height)
        => new(ToViewX(x), ToViewY(y), width * Zoom, height * Zoom);
}
