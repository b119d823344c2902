namespace XView.App.Rendering;

/// <summary>
/// 너비·높이·배율 세 값이 직전과 같으면 크기 바꿈 요청을 다시 보내지 않는 걸러냄.
/// </summary>
internal sealed class ViewportResizeGate
{
    /// <summary>
    /// Starts as NaN, which compares unequal to everything, so the first request is always posted.
    /// </summary>
    private float _width = float.NaN;
    private float _height = float.NaN;
    private float _scale = float.NaN;

    public bool ShouldPost(float width, float height, float scale)
    {
        // Exact float equality is used, so any change at all, even a tiny one, posts a new resize.
        if (_width == width && _height == height && _scale == scale)
        {
            return false;
        }

        _width = width;
        _height = height;
        _scale = scale;
        return true;
    }
}
