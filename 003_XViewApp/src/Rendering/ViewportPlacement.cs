using XView.Render.Viewport;

namespace XView.App.Rendering;

/// <summary>
/// 마지막으로 그린 화면 자리를 말하는 값.
///
/// 변환과 내용 크기, 바로 선 방향을 이 값 하나로 묶어 둔다.
/// </summary>
internal readonly record struct ViewportPlacement(
    ViewportTransform Transform, float ContentWidth, float ContentHeight, bool IsUpright)
{
    public static ViewportPlacement None => default;

    /// <summary>
    /// Rejects a default transform, where zoom is 0, as well as NaN or infinite zoom and content
    /// smaller than one pixel on either side.
    /// </summary>
    public bool HasContent => Transform.Zoom > 0 && float.IsFinite(Transform.Zoom) && ContentWidth >= 1 && ContentHeight >= 1;

    /// <summary>좌표를 물을 수 있는 상태인가. 돌려놓은 화면은 답하지 않는다.</summary>
    public bool IsUsable => IsUpright && HasContent;

    /// <summary>화면 좌표를 내용 안의 픽셀 좌표로 바꾼다.</summary>
    public bool TryPickPixel(float viewX, float viewY, out double pixelX, out double pixelY)
    {
        pixelX = 0;
        pixelY = 0;

        if (!IsUsable || !float.IsFinite(viewX) || !float.IsFinite(viewY))
        {
            return false;
        }

        double contentX = Transform.ToContentX(viewX);
        double contentY = Transform.ToContentY(viewY);

        // 내용 밖의 자리는 답하지 않는다.
        if (contentX < 0 || contentY < 0 || contentX >= ContentWidth || contentY >= ContentHeight)
        {
            return false;
        }

        pixelX = contentX;
        pixelY = contentY;
        return true;
    }
}
