using System.Threading;
using XView.Render.Viewport;

namespace XView.App.Rendering;

/// <summary>
/// 렌더 스레드가 쓰고 UI 스레드가 읽는 마지막 화면 자리. 버전 번호로 찢어진 읽기를 거른다.
/// </summary>
internal sealed class ViewportReadout
{
    private const int MaxAttempts = 8;

    private int _version;
    private float _zoom;
    private float _panX;
    private float _panY;
    private float _contentWidth;
    private float _contentHeight;
    private bool _isUpright;
    private bool _hasContent;

    /// <summary>그리기 쪽의 호출. 내용이 없으면 hasContent 를 거짓으로 적는다.</summary>
    public void Write(in ViewportPlacement placement, bool hasContent)
    {
        // Only the render thread writes here, so a plain read of _version is enough. The odd value
        // next marks a write in progress.
        int next = _version + 1;

        Volatile.Write(ref _version, next);

        // 버전을 홀수로 올린 저장이 값 저장보다 먼저 보이도록 막는다.
        Thread.MemoryBarrier();

        _zoom = placement.Transform.Zoom;
        _panX = placement.Transform.PanX;
        _panY = placement.Transform.PanY;
        _contentWidth = placement.ContentWidth;
        _contentHeight = placement.ContentHeight;
        _isUpright = placement.IsUpright;
        _hasContent = hasContent;

        // An even version marks the write as complete. A reader whose before and after versions
        // match saw one whole write.
        Volatile.Write(ref _version, next + 1);
    }

    /// <summary>
    /// 값을 읽는다. 읽기 전과 뒤의 버전이 같고 홀수가 아닐 때만 값을 돌려준다.
    /// </summary>
    public bool TryRead(out ViewportPlacement placement)
    {
        // Gives up after eight torn or in-progress reads and reports no content, so the UI thread
        // never spins on it.
        for (int attempt = 0; attempt < MaxAttempts; attempt++)
        {
            int before = Volatile.Read(ref _version);

            if ((before & 1) != 0)
            {
                // 쓰는 중. 이번 시도는 건너뛴다.
                continue;
            }

            ViewportPlacement candidate = new(new ViewportTransform(_zoom, _panX, _panY), _contentWidth, _contentHeight, _isUpright);
            bool hasContent = _hasContent;

            // 값 읽기가 버전 재확인 뒤로 밀리지 않도록 한다.
            Thread.MemoryBarrier();

            if (Volatile.Read(ref _version) == before)
            {
                // A consistent snapshot written with hasContent false still returns None.
                placement = hasContent ? candidate : ViewportPlacement.None;
                return hasContent;
            }
        }

        // 일관된 값을 얻지 못하면 내용 없음으로 답한다.
        placement = ViewportPlacement.None;
        return false;
    }
}
