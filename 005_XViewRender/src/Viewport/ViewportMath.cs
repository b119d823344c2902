namespace XView.Render.Viewport;

/// <summary>
/// 뷰포트의 순수 수학 — 줌 단계·맞춤/채우기 배율·앵커 기준 확대·중심 보존·
/// 팬 범위 제한·물리 픽셀. 입력의 단위는 <see cref="ViewportState"/>와 동일하게 DIP이다.
/// </summary>
public static class ViewportMath
{
    /// <summary>기본 최소 배율.</summary>
    public const float DefaultMinZoom = 0.02f;

    /// <summary>기본 최대 배율.</summary>
    public const float DefaultMaxZoom = 16f;

    /// <summary>단계 확대·축소 한 번의 배수.</summary>
    public const float DefaultZoomStep = 1.25f;

    /// <summary>
    /// 맞춤 방식별 배율 — 너비·높이·화면 맞춤, 창 채우기, 실제 크기(1).
    /// 크기가 유효하지 않거나 그 밖의 방식이면 현재 배율(없으면 1)을 유지한다.
    /// </summary>
    public static float FitZoom(FitMode mode, float contentWidth, float contentHeight,
                                float viewWidth, float viewHeight, float currentZoom)
    {
        // A zero or negative size would divide by zero or produce a negative zoom, so in that case
        // the current zoom is kept, falling back to 1.
        if (contentWidth <= 0f || contentHeight <= 0f || viewWidth <= 0f || viewHeight <= 0f)
            return currentZoom > 0f ? currentZoom : 1f;
        float fitWidth = viewWidth / contentWidth;
        float fitHeight = viewHeight / contentHeight;
        return mode switch
        {
            FitMode.FitWidth => fitWidth,
            FitMode.FitHeight => fitHeight,
            FitMode.FitScreen => MathF.Min(fitWidth, fitHeight),
            FitMode.FillWindow => MathF.Max(fitWidth, fitHeight),
            FitMode.Original => 1f,
            _ => currentZoom > 0f ? currentZoom : 1f,
        };
    }

    /// <summary>
    /// <see cref="FitZoom(FitMode, float, float, float, float, float)"/> + 자동 맞춤의 과대 확대 억제 —
    /// 켜져 있으면 자동 맞춤 배율이 1을 넘지 않는다.
    /// </summary>
    public static float FitZoom(FitMode mode, float contentWidth, float contentHeight,
                                float viewWidth, float viewHeight, float currentZoom,
                                bool shrinkOversizedOnly)
    {
        float fit = FitZoom(mode, contentWidth, contentHeight, viewWidth, viewHeight, currentZoom);
        // Only the auto-fit modes are capped, so Original and Free ignore the shrink setting.
        return shrinkOversizedOnly && IsAutoFit(mode) ? MathF.Min(fit, 1f) : fit;
    }

    /// <summary>
    /// 화면 비율(DPI)을 반영한 맞춤 배율 — 실제 크기(<see cref="FitMode.Original"/>)는 <c>1/dpiScale</c>이고,
    /// 과대 확대 억제가 켜져 있으면 자동 맞춤도 그 값을 넘지 않는다. 유효하지 않은 <paramref name="dpiScale"/>은 1로 본다.
    /// </summary>
    public static float FitZoomForDpi(FitMode mode, float contentWidth, float contentHeight,
                                      float viewWidth, float viewHeight, float currentZoom,
                                      float dpiScale, bool shrinkOversizedOnly)
    {
        float safe = dpiScale > 0f && float.IsFinite(dpiScale) ? dpiScale : 1f;
        // A zoom of 1 divided by the DPI scale makes one image pixel map to one physical pixel.
        // For example, at 1.5 the zoom is about 0.667.
        float actualSizeZoom = 1f / safe;
        if (mode == FitMode.Original) return actualSizeZoom;
        float fit = FitZoom(mode, contentWidth, contentHeight, viewWidth, viewHeight, currentZoom);
        // The cap is the actual-size zoom rather than 1, so a small image is never enlarged past
        // its physical pixel size.
        return shrinkOversizedOnly && IsAutoFit(mode) ? MathF.Min(fit, actualSizeZoom) : fit;
    }

    public static bool IsAutoFit(FitMode mode) => mode is FitMode.FitWidth or FitMode.FitHeight or FitMode.FitScreen or FitMode.FillWindow;

    /// <summary>단계 확대·축소 후 배율 — steps &gt; 0 확대, &lt; 0 축소; 값이 유효하지 않으면 배율을 그대로 둔다.</summary>
    public static float StepZoom(float zoom, int steps, float factor)
    {
        // A factor of 1 or less would reverse or stall the step direction, so it is treated as
        // invalid and the zoom is left unchanged.
        if (steps == 0 || !float.IsFinite(zoom) || zoom <= 0f || !float.IsFinite(factor) || factor <= 1f)
            return zoom;
        // The result is 1.25 raised to the number of steps. For example, two steps from 1 give
        // 1.5625, and −1 step from 1 gives 0.8.
        float next = zoom * MathF.Pow(factor, steps);
        return float.IsFinite(next) && next > 0f ? next : zoom;
    }

    public static float ClampZoom(float zoom, float minZoom, float maxZoom)
    {
        // NaN, infinite or non-positive input snaps to the minimum instead of propagating through
        // the transform.
        if (!float.IsFinite(zoom) || zoom <= 0f)
            return minZoom;
        // When the limits are inverted the minimum wins, and Math.Clamp would throw on this case.
        if (maxZoom < minZoom)
            return minZoom;
        return Math.Clamp(zoom, minZoom, maxZoom);
    }

    // ── 확대·축소 앵커 ────────────────────────────────────

    /// <summary>anchorView(창 안 좌표) 아래의 내용 지점을 고정한 채 배율을 바꾼다(클램프·팬 보정은 호출자 몫).</summary>
    public static ViewportTransform ZoomAtAnchor(in ViewportTransform current, float newZoom,
                                                 float anchorViewX, float anchorViewY)
    {
        if (newZoom <= 0f || !float.IsFinite(newZoom))
            return current;
        float contentX = current.ToContentX(anchorViewX);
        float contentY = current.ToContentY(anchorViewY);
        // The pan is solved so that the content point under the anchor maps back to the same view
        // point at the new zoom.
        return new ViewportTransform(newZoom, anchorViewX - contentX * newZoom, anchorViewY - contentY * newZoom);
    }

    // ── 중심 보존 ────────────

    /// <summary>현재 창 중앙의 내용 지점이 내용 크기의 몇 분율인지 — 크기가 없으면 0.5.</summary>
    public static void CenterFraction(in ViewportTransform transform,
                                      float contentWidth, float contentHeight,
                                      float viewWidth, float viewHeight,
                                      out float fractionX, out float fractionY)
    {
        // The fraction is taken of the rotated content size that the caller passes in, so it stays
        // meaningful across zoom changes.
        fractionX = contentWidth > 0f ? transform.ToContentX(viewWidth * 0.5f) / contentWidth : 0.5f;
        fractionY = contentHeight > 0f ? transform.ToContentY(viewHeight * 0.5f) / contentHeight : 0.5f;
    }

    /// <summary>지정한 내용 분율이 창 중앙에 오도록 팬을 정한다(클램프는 호출자가 한다).</summary>
    public static ViewportTransform CenterOnFraction(float zoom, float fractionX, float fractionY,
                                                     float contentWidth, float contentHeight,
                                                     float viewWidth, float viewHeight)
        => new(zoom,
            viewWidth * 0.5f - fractionX * contentWidth * zoom,
            viewHeight * 0.5f - fractionY * contentHeight * zoom);

    // ── 이동 가능 범위 제한 ─────────────────────────────────────

    /// <summary>
    /// 이동 가능 범위만큼만 팬 허용 — 내용이 창보다 크면 여백이 생기지 않도록 제한하고,
    /// 내용이 창보다 작으면 가운데 정렬을 유지한다.
    /// </summary>
    public static ViewportTransform ClampPan(in ViewportTransform transform,
                                             float contentWidth, float contentHeight,
                                             float viewWidth, float viewHeight)
    {
        float scaledWidth = contentWidth * transform.Zoom;
        float scaledHeight = contentHeight * transform.Zoom;
        return new ViewportTransform(transform.Zoom,
            ClampAxis(transform.PanX, scaledWidth, viewWidth),
            ClampAxis(transform.PanY, scaledHeight, viewHeight));
    }

    // ── DPI ─────────────────────────────────────────────────

    /// <summary>DIP → 물리 픽셀 수 — <paramref name="dpiScale"/>을 곱해 올림하며 최소 1, 최대 <see cref="int.MaxValue"/>로 제한한다.
    /// 유효하지 않은 <paramref name="dpiScale"/>은 1로 본다.</summary>
    public static void ToPhysicalPixels(float dipWidth, float dipHeight, float dpiScale, out int pixelWidth, out int pixelHeight)
    {
        float safe = dpiScale > 0f && float.IsFinite(dpiScale) ? dpiScale : 1f;
        pixelWidth = ToPixelCount(dipWidth * safe);
        pixelHeight = ToPixelCount(dipHeight * safe);
    }

    private static int ToPixelCount(float value)
    {
        // Any size of 1 or less, including NaN, yields 1 so render targets are never zero-sized.
        if (!float.IsFinite(value) || value <= 1f)
            return 1;
        // The limit is checked before the cast because converting a float beyond int range is not
        // meaningful.
        if (value >= int.MaxValue)
            return int.MaxValue;
        return (int)MathF.Ceiling(value);
    }

    /// <summary>한 축의 확대된 길이(<paramref name="scaledLength"/>)가 창 길이(<paramref name="viewLength"/>) 이하이면 가운데 정렬, 크면 여백이 생기지 않도록 팬을 제한한다.</summary>
    private static float ClampAxis(float pan, float scaledLength, float viewLength)
        => scaledLength <= viewLength ? (viewLength - scaledLength) * 0.5f : Math.Clamp(pan, viewLength - scaledLength, 0f);
}
