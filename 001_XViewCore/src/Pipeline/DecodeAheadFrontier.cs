using XView.Abstractions;

namespace XView.Core.Pipeline;

/// <summary>
/// 끝단 따라잡기의 앞쪽·뒤쪽 경계를 기억한다.
/// </summary>
internal sealed class DecodeAheadFrontier
{
    /// <summary>경계가 이만큼 <b>연달아 멈추면</b> 건너뛴다.</summary>
    internal const int StallsBeforeSkip = 4;

    /// <summary>
    /// Before the first Rebase the frontiers are 0 and -1, which the first Rebase replaces.
    /// </summary>
    private int _forward, _backward = -1;
    private int _forwardStalls, _backwardStalls;
    private bool _anchored;

    internal int Forward => _forward;
    internal int Backward => _backward;

    /// <summary>현재 페이지에 맞춰 경계를 옮긴다 — 옮겼으면 true.</summary>
    internal bool Rebase(int currentIndex, NavigationIntent intent)
    {
        // The first call or a jump re-anchors both frontiers next to the current page and clears
        // both stall counts.
        if (!_anchored || intent == NavigationIntent.Jump)
        {
            _forward = currentIndex + 1;
            _backward = currentIndex - 1;
            _forwardStalls = 0;
            _backwardStalls = 0;
            _anchored = true;
            return true;
        }

        // 현재 페이지가 경계를 넘었을 때만 그 경계를 밀어낸다.
        var extended = false;
        if (currentIndex >= _forward)
        {
            _forward = currentIndex + 1;
            _forwardStalls = 0;
            extended = true;
        }
        // A frontier is never pulled back toward the current page; it only moves when the page
        // passes it, so earlier progress is kept.
        if (currentIndex <= _backward)
        {
            // This can go below zero at the start of the document; callers filter indices outside
            // the valid range.
            _backward = currentIndex - 1;
            _backwardStalls = 0;
            extended = true;
        }
        return extended;
    }

    internal void SkipForward() { _forward++; _forwardStalls = 0; }
    internal void SkipBackward() { _backward--; _backwardStalls = 0; }

    /// <summary>멈춤을 하나 세고, <b>건너뛸 때</b>가 됐으면 true.</summary>
    internal bool StallForward() => ++_forwardStalls >= StallsBeforeSkip;
    internal bool StallBackward() => ++_backwardStalls >= StallsBeforeSkip;
}
