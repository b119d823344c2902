using XView.Abstractions;
using XView.Render.Backend;

namespace XView.Render.Viewport;

/// <summary>
/// 뷰포트 상태 — 맞춤 방식·배율·팬·사용자 방위(<see cref="Orientation"/>)·뷰포트 크기와 DPI를 한곳에서 관리한다.
/// 값은 모두 DIP이며, 상태가 바뀔 때마다 창 중앙의 내용 지점(분율)을 보존하고 팬을 이동 가능 범위로 제한한다.
/// 회전 후 크기는 방위가 가로세로를 맞바꾸는 변환(90°·270°)일 때 뒤집힌다.
/// </summary>
public sealed class ViewportState
{
    private ViewportTransform _transform = ViewportTransform.Identity;
    private FitMode _fitMode = FitMode.FitScreen;
    private FitMode _lastAutoFit = FitMode.FitScreen;
    private UserOrientation _orientation = UserOrientation.None;
    private bool _shrinkOversizedOnly;
    private float _viewportDipWidth = 1f;
    private float _viewportDipHeight = 1f;
    private float _dpiScale = 1f;
    private float _contentWidth = 1f;
    private float _contentHeight = 1f;
    private float _minZoom = ViewportMath.DefaultMinZoom;
    private float _maxZoom = ViewportMath.DefaultMaxZoom;

    public ViewportTransform Transform => _transform;
    public FitMode FitMode => _fitMode;
    public UserOrientation Orientation => _orientation;
    public bool ShrinkOversizedOnly => _shrinkOversizedOnly;
    public float DpiScale => _dpiScale;
    public float ViewportDipWidth => _viewportDipWidth;
    public float ViewportDipHeight => _viewportDipHeight;
    public float MinZoom => _minZoom;
    public float MaxZoom => _maxZoom;

    /// <summary>방위를 적용한 내용의 가로·세로(가로세로를 맞바꾸는 변환(90°·270°)일 때 뒤집힌다).</summary>
    public float RotatedContentWidth => _orientation.SwapsAxes ? _contentHeight : _contentWidth;
    public float RotatedContentHeight => _orientation.SwapsAxes ? _contentWidth : _contentHeight;

    /// <summary>
    /// 방위를 적용한 내용 사각형의 창 좌표.
    /// </summary>
    public RectF ContentRect => _transform.ToViewRect(0f, 0f, RotatedContentWidth, RotatedContentHeight);

    /// <summary>현재 배율과 DPI에서 회전 전 내용의 물리 픽셀 크기.</summary>
    public int TargetPixelWidth
    {
        get
        {
            float ratio = _transform.Zoom * _dpiScale;
            // The DPI is already folded into the ratio, so a scale of 1 is passed here to avoid
            // applying it twice.
            ViewportMath.ToPhysicalPixels(_contentWidth * ratio, _contentHeight * ratio, 1, out int w, out _);
            return w;
        }
    }

    public int TargetPixelHeight
    {
        get
        {
            float ratio = _transform.Zoom * _dpiScale;
            ViewportMath.ToPhysicalPixels(_contentWidth * ratio, _contentHeight * ratio, 1, out _, out int h);
            return h;
        }
    }

    /// <summary>
    /// 배율 한계를 바꾸고 중심을 보존한다.
    /// </summary>
    public void SetZoomLimits(float minZoom, float maxZoom)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(minZoom);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxZoom, minZoom);
        // The centre is captured before the limits change, because RestoreCenter reclamps the zoom
        // to the new limits.
        CaptureCenter(out float fractionX, out float fractionY);
        _minZoom = minZoom;
        _maxZoom = maxZoom;
        RestoreCenter(fractionX, fractionY);
    }

    /// <summary>
    /// 뷰포트 크기·DPI 반영 — 중심 보존.
    /// </summary>
    public void SetViewport(float dipWidth, float dipHeight, float dpiScale)
    {
        // The centre fraction must be read against the old viewport size, before the fields are
        // overwritten.
        CaptureCenter(out float fractionX, out float fractionY);
        // Sizes are floored at 1 DIP so that fit ratios and centring never divide by zero.
        _viewportDipWidth = MathF.Max(1f, dipWidth);
        _viewportDipHeight = MathF.Max(1f, dipHeight);
        _dpiScale = dpiScale > 0f && float.IsFinite(dpiScale) ? dpiScale : 1f;
        RestoreCenter(fractionX, fractionY);
    }

    /// <summary>
    /// 내용 크기 변경 — 중심 보존.
    /// </summary>
    public void SetContentSize(float width, float height)
    {
        CaptureCenter(out float fractionX, out float fractionY);
        _contentWidth = MathF.Max(1f, width);
        _contentHeight = MathF.Max(1f, height);
        RestoreCenter(fractionX, fractionY);
    }

    /// <summary>
    /// 맞춤 방식 선택 — 자동 맞춤이면 마지막 자동 맞춤으로 기억하고, 중심을 보존한다.
    /// </summary>
    public void SetFitMode(FitMode mode)
    {
        CaptureCenter(out float fractionX, out float fractionY);
        _fitMode = mode;
        if (ViewportMath.IsAutoFit(mode))
            _lastAutoFit = mode;
        RestoreCenter(fractionX, fractionY);
    }

    /// <summary>
    /// 과대 확대 억제 켜고 끄기 — 중심 보존.
    /// </summary>
    public void SetShrinkOversizedOnly(bool enabled)
    {
        CaptureCenter(out float fractionX, out float fractionY);
        _shrinkOversizedOnly = enabled;
        RestoreCenter(fractionX, fractionY);
    }

    /// <summary>
    /// 사용자 방위 변경 — 창 중앙의 내용 지점을 새 방위로 옮겨 보존한다.
    /// </summary>
    public void SetOrientation(UserOrientation orientation)
    {
        // An unchanged orientation returns early, which skips a refit that could move the view.
        if (orientation == _orientation)
            return;
        CaptureCenter(out float fractionX, out float fractionY);
        // The centre is carried through the unrotated source space, unmapping with the old
        // orientation and mapping with the new, so the same image point stays centred.
        _orientation.UnmapUnitPoint(fractionX, fractionY, out float sourceX, out float sourceY);
        _orientation = orientation;
        _orientation.MapUnitPoint(sourceX, sourceY, out fractionX, out fractionY);
        RestoreCenter(fractionX, fractionY);
    }

    /// <summary>
    /// 시계 방향 90° 회전(중심 보존).
    /// </summary>
    public void RotateClockwise() => SetOrientation(_orientation.RotatedClockwise());

    /// <summary>
    /// 반시계 방향 90° 회전(중심 보존).
    /// </summary>
    public void RotateCounterClockwise() => SetOrientation(_orientation.RotatedCounterClockwise());

    /// <summary>
    /// 180° 회전(중심 보존).
    /// </summary>
    public void RotateHalfTurn() => SetOrientation(_orientation.RotatedHalfTurn());

    /// <summary>
    /// 좌우를 뒤집는다(중심 보존).
    /// </summary>
    public void ToggleFlipHorizontal() => SetOrientation(_orientation.WithHorizontalFlipToggled());

    /// <summary>
    /// 위아래를 뒤집는다(중심 보존).
    /// </summary>
    public void ToggleFlipVertical() => SetOrientation(_orientation.WithVerticalFlipToggled());

    /// <summary>
    /// 회전·반전을 해제한다(중심 보존).
    /// </summary>
    public void ResetOrientation() => SetOrientation(UserOrientation.None);

    /// <summary>
    /// EXIF 방위와 사용자 방위의 합성(<see cref="OrientationMath.Compose"/>).
    /// </summary>
    public ImageOrientation ComposeOrientation(ImageOrientation exif) => OrientationMath.Compose(exif, _orientation);

    /// <summary>
    /// 앵커 지점을 고정한 채 배율을 바꾼다(클램프·팬 제한) — 맞춤 방식은 <see cref="FitMode.Free"/>가 된다.
    /// </summary>
    public void ZoomTo(float zoom, float anchorViewX, float anchorViewY)
    {
        float clamped = ViewportMath.ClampZoom(zoom, _minZoom, _maxZoom);
        // Any explicit zoom leaves fit mode, so later resizes keep this zoom instead of refitting.
        // RestoreCenter passes the current zoom through for Free mode.
        _fitMode = FitMode.Free;
        _transform = ViewportMath.ZoomAtAnchor(in _transform, clamped, anchorViewX, anchorViewY);
        // ZoomAtAnchor does not limit the pan, so the clamp here can shift the anchor point near
        // the content edges.
        ClampPan();
    }

    /// <summary>
    /// 앵커 기준 단계 확대·축소.
    /// </summary>
    public void ZoomBySteps(int steps, float anchorViewX, float anchorViewY)
        => ZoomTo(ViewportMath.StepZoom(_transform.Zoom, steps, ViewportMath.DefaultZoomStep), anchorViewX, anchorViewY);

    /// <summary>
    /// 창 중앙 기준 단계 확대·축소.
    /// </summary>
    public void ZoomBySteps(int steps)
        => ZoomBySteps(steps, _viewportDipWidth * 0.5f, _viewportDipHeight * 0.5f);

    /// <summary>
    /// 마지막에 사용한 자동 맞춤으로 되돌린다(중심 보존). 회전·반전은 그대로 둔다(<see cref="ResetOrientation"/> 참고).
    /// </summary>
    public void ResetZoom()
        => SetFitMode(_lastAutoFit);

    /// <summary>
    /// 팬 이동 — 이동 가능 범위로 제한한다.
    /// </summary>
    public void PanBy(float deltaX, float deltaY)
    {
        _transform = new ViewportTransform(_transform.Zoom, _transform.PanX + deltaX, _transform.PanY + deltaY);
        ClampPan();
    }

    /// <summary>
    /// Fractions are taken over the rotated size, which is the same space RestoreCenter and
    /// SetOrientation work in.
    /// </summary>
    private void CaptureCenter(out float fractionX, out float fractionY)
        => ViewportMath.CenterFraction(in _transform, RotatedContentWidth, RotatedContentHeight,
            _viewportDipWidth, _viewportDipHeight, out fractionX, out fractionY);

    /// <summary>맞춤 배율을 다시 계산하고(DPI 반영·클램프), 보존된 중심 분율을 창 중앙에 놓는다.</summary>
    private void RestoreCenter(float fractionX, float fractionY)
    {
        // The zoom is refitted first and clamped last, so the zoom limits override the fit mode.
        float zoom = ViewportMath.ClampZoom(
            ViewportMath.FitZoomForDpi(_fitMode, RotatedContentWidth, RotatedContentHeight,
                _viewportDipWidth, _viewportDipHeight, _transform.Zoom, _dpiScale, _shrinkOversizedOnly),
            _minZoom, _maxZoom);
        _transform = ViewportMath.CenterOnFraction(zoom, fractionX, fractionY,
            RotatedContentWidth, RotatedContentHeight, _viewportDipWidth, _viewportDipHeight);
        // Re-centring can leave margins when the content overflows the view, so the pan is clamped
        // afterwards.
        ClampPan();
    }

    private void ClampPan()
    {
        _transform = ViewportMath.ClampPan(in _transform,
            RotatedContentWidth, RotatedContentHeight, _viewportDipWidth, _viewportDipHeight);
    }
}
