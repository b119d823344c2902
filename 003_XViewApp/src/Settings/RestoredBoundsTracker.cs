namespace XView.App.Settings;

/// <summary>데스크톱의 복원 창 자리를 앱 생명주기 동안 따라간다.</summary>
/// <remarks>
/// 초기화는 저장된 값을 앱 실행 동안의 복원 자리로만 읽는다. 비어 있는 자리는
/// 받아들이지 않으며, 전체 화면이나 최소화로 저장된 상태는 보통 창으로 시작한다.
/// </remarks>
public sealed class RestoredBoundsTracker
{
    PixelRect _restoredBounds;
    WindowShowState _state;
    bool _hasBounds;
    double _dpiScale = 1.0;

    /// <summary>이전 세션의 저장된 창 자리에서 데스크톱 관찰을 초기화한다.</summary>
    /// <param name="seed">이전 세션의 저장된 창 자리. 비어 있으면 보존하지 않는다.</param>
    public RestoredBoundsTracker(WindowPlacement seed)
    {
        // A null seed or an empty rectangle leaves the tracker without bounds, so Capture returns
        // null until a normal-state observation arrives.
        if (seed is not { Bounds.IsEmpty: false })
        {
            return;
        }

        _restoredBounds = seed.Bounds;
        // An unrecognised saved scale keeps the 1.0 default instead of carrying a bad factor
        // forward.
        if (DisplayWorkArea.IsKnownScale(seed.DpiScale))
        {
            _dpiScale = seed.DpiScale;
        }

        // Full screen and minimized are never restored on start; the saved rectangle is reopened
        // as a normal window, while Maximized is kept.
        _state = seed.State is WindowShowState.FullScreen or WindowShowState.Minimized
            ? WindowShowState.Normal
            : seed.State;
        _hasBounds = true;
    }

    /// <summary>종료 시 저장할 복원 자리가 준비되어 있는지.</summary>
    public bool HasBounds => _hasBounds;

    /// <summary>창에서 읽은 한 시점의 값을 흡수한다.</summary>
    /// <remarks>최소화와 전체 화면은 창이 알려 주는 복원 자리가 의미 없는 구간이라 무시한다.</remarks>
    public void Observe(in WindowSnapshot snapshot)
    {
        switch (snapshot.State)
        {
            // Only a normal, non-empty rectangle updates the restore position, so leaving
            // maximized later returns to the last real normal bounds.
            case WindowShowState.Normal when !snapshot.Bounds.IsEmpty:
                _restoredBounds = snapshot.Bounds;
                if (DisplayWorkArea.IsKnownScale(snapshot.DpiScale))
                {
                    _dpiScale = snapshot.DpiScale;
                }

                _state = WindowShowState.Normal;
                _hasBounds = true;
                break;

            // Maximized changes the state but keeps the earlier normal rectangle as the place to
            // restore to.
            case WindowShowState.Maximized:
                _state = WindowShowState.Maximized;
                break;
        }
    }

    /// <summary>
    /// 종료 시점의 저장값. 아직 한 번도 복원 자리를 갖추지 못했으면 기존 값이나 화면 중앙으로
    /// 바꾸지 않고 원래의 <c>null</c>(즉시 저장 없이 보류)이다.
    /// </summary>
    /// <param name="unknown">저장소가 알지 못하는 칸을 그대로 넘기는 주머니.</param>
    public WindowPlacement? Capture(
        System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? unknown = null)
        => _hasBounds
            ? WindowPlacement.FromBounds(_restoredBounds, _dpiScale, _state, unknown)
            : null;
}
