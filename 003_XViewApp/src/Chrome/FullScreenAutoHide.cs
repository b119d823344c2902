using Microsoft.UI.Xaml;

namespace XView.App.Chrome;

// 상단 창 제어의 전체 화면 자동 숨김 상태. 창 루트가 만드는 세 신호를 받는다 — 상단 가장자리
// 진입은 `Reveal`, 제어 구역 안 이동은 `Move`, 구역 밖은 `ScheduleHide`. 구역 안에서 가만히
// 있으면 `HoldOpen`으로 숨김을 멈춘다.
internal sealed class FullScreenAutoHide
{
    // 숨기기 전 1초 지연.
    static readonly TimeSpan HideDelay = TimeSpan.FromSeconds(1);

    readonly FrameworkElement _bar;
    readonly FrameworkElement _strip;
    readonly Func<bool> _canHide;
    readonly DispatcherTimer _hideTimer = new() { Interval = HideDelay };

    bool _isEnabled;
    bool _isRevealed;
    bool _isPinned;

    // `canHide`가 false를 돌려주면 숨김 틱은 바를 숨기지 않고 다음 틱을 기다린다.
    public FullScreenAutoHide(
        FrameworkElement bar, FrameworkElement strip, Func<bool> canHide)
    {
        _bar = bar;
        _strip = strip;
        _canHide = canHide;
        _hideTimer.Tick += OnHideTick;
    }

    public void SetEnabled(bool enabled)
    {
        // Even with no state change, the presentation is reapplied so a pin or reveal change made
        // elsewhere still shows.
        if (_isEnabled == enabled)
        {
            Apply();
            return;
        }

        _isEnabled = enabled;
        // Every enable or disable starts hidden with no pending hide, so a stale tick cannot fire
        // in the new mode.
        _isRevealed = false;
        _hideTimer.Stop();
        Apply();
    }

    public void SetPinned(bool pinned)
    {
        _isPinned = pinned;
        Apply();
    }

    public void Reveal()
    {
        _hideTimer.Stop();
        _isRevealed = true;
        Apply();
    }

    // 제어 구역 안 이동은 바를 드러내고 숨김 타이머를 처음부터 다시 건다.
    public void Move()
    {
        if (!_isEnabled) return;
        _isRevealed = true;
        // Stop before Start so the one-second delay counts from this move rather than from the
        // earlier start.
        _hideTimer.Stop();
        _hideTimer.Start();
        Apply();
    }

    /// <summary>
    /// Only the timer stops; the bar keeps its current revealed state until a later ScheduleHide or
    /// Move.
    /// </summary>
    public void HoldOpen() => _hideTimer.Stop();

    public void ScheduleHide()
    {
        if (_isEnabled) _hideTimer.Start();
    }

    public void Detach()
    {
        _hideTimer.Stop();
        // Unhook the tick so the timer no longer keeps this instance alive or calls Apply after
        // detach.
        _hideTimer.Tick -= OnHideTick;
    }

    void OnHideTick(object? sender, object e)
    {
        // The timer is left running here, so the check repeats every second until hiding is
        // allowed.
        if (!_canHide()) return;
        _hideTimer.Stop();
        _isRevealed = false;
        Apply();
    }

    void Apply()
    {
        // Visibility, opacity and the reveal strip all come from one resolved state so they cannot
        // disagree.
        var presentation = TopChromePresentation.Resolve(_isEnabled, _isPinned, _isRevealed);
        _bar.Visibility = presentation.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        _bar.Opacity = presentation.Opacity;
        _strip.Visibility = presentation.ShowRevealStrip ? Visibility.Visible : Visibility.Collapsed;
    }
}
