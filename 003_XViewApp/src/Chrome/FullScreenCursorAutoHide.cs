/*
 * Hides the cursor by lowering the Win32 cursor display counter until it is negative, counting
 * each step, and Reveal raises it by exactly that count, so only this class's own decrements are
 * undone.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace XView.App.Chrome;

// 커서가 창 안에 있는 동안 마지막 이동 뒤 1초간 움직임이 없으면 커서를 숨긴다. 다시 움직이거나,
// 창을 떠나거나, 끄면 즉시 드러낸다.
internal sealed partial class FullScreenCursorAutoHide : IDisposable
{
    // 마지막 이동 뒤 커서를 숨기기까지의 시간.
    internal static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(1);

    public FullScreenCursorAutoHide(DispatcherQueue dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        _timer = dispatcher.CreateTimer();
        _timer.Interval = IdleDelay;
        // One-shot: each Restart arms a single hide, and every later move re-arms it from zero.
        _timer.IsRepeating = false;
        _timer.Tick += OnElapsed;
    }

    public void SetEnabled(bool isEnabled)
    {
        _isEnabled = isEnabled;

        // Enabling while the pointer is already inside arms the hide without waiting for a move.
        if (isEnabled && _isInside)
            Restart();
        else
            StopAndReveal();
    }

    public void Enter()
    {
        _isInside = true;
        Move();
    }

    public void Move()
    {
        _isInside = true;
        Reveal();

        if (_isEnabled)
            Restart();
    }

    public void Exit()
    {
        _isInside = false;
        StopAndReveal();
    }

    public void Stop() => StopAndReveal();

    public void Dispose() => Stop();

    void Restart()
    {
        _timer.Stop();
        _timer.Start();
    }

    void StopAndReveal()
    {
        _timer.Stop();
        Reveal();
    }

    // 숨길 때 내린 만큼 커서 표시 카운터를 되올린다.
    void Reveal()
    {
        if (!_isHidden) return;
        _isHidden = false;
        while (_hideAdjustments > 0)
        {
            ShowCursor(true);
            _hideAdjustments--;
        }
    }

    void OnElapsed(DispatcherQueueTimer sender, object? args)
    {
        // A tick left over after disabling or leaving the window does nothing.
        if (!_isEnabled || !_isInside) return;

        _isHidden = true;
        // ShowCursor(false) returns the new counter; for example, starting from 0 one call gives
        // -1 and records one adjustment, while starting from 1 it takes two calls.
        do
        {
            _hideAdjustments++;
        } while (ShowCursor(false) >= 0);
    }

    [LibraryImport("user32.dll")]
    private static partial int ShowCursor([MarshalAs(UnmanagedType.Bool)] bool show);

    readonly DispatcherQueueTimer _timer;
    bool _isEnabled;
    bool _isInside;
    bool _isHidden;
    int _hideAdjustments;
}
