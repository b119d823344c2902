using XView.Abstractions;
using XView.Core.Caching;

namespace XView.Core.Pipeline;

/// <summary>
/// 조건부 <see cref="IPrefetchPolicy"/> 구현 — 속도·의도·캐시 부하에 따라 대상·순서·qualitytier 를 조정한다.
/// </summary>
/// <remarks>
/// <para><b>결정론</b>: 정책은 상태를 <b>기억하지 않는다</b> — 같은 (<see cref="PageWindow"/>,<see cref="PipelineStats"/>,<see cref="PlanContext"/>,창 크기)
/// 는 언제나 같은 목록이다.</para>
/// <para><b>우선순위</b> — current → ahead → behind → idle.</para>
/// <para><b>qualitytier</b> — 빠르게 넘길수록 낮춘다. 낮춰서 얻을 것이 없는 자료는 낮추지 않는다.</para>
/// <para><b>범위</b> — <see cref="PlanContext.PagesReady"/> 밖의 페이지는 목록에서 뺀다.</para>
/// </remarks>
internal sealed class AdaptivePrefetchPolicy : IPrefetchPolicy
{
    /// <summary>이 페이지수/초 이상이면 빠른 넘김 — 인접 페이지를 tier 낮춰 캐시 압박·작업량을 줄인다.</summary>
    internal const float FastFlipVelocity = 4f;
    /// <summary>이 페이지수/초 미만이면 거의 멈춘 것 — 끝단 따라잡기로 예열한다.</summary>
    internal const float ParkedVelocity = 0.5f;
    /// <summary>꼬리 비용을 알 수 없을 때 쓰는 페이지 하나의 추정 시간(<see cref="PipelineStats.PageTailCostMs"/>=0).</summary>
    internal const double DefaultTailCostMs = 96;
    /// <summary>낭비율이 이것을 넘기면 끝단 따라잡기(디코드까지)를 멈춘다.</summary>
    internal const double MaxWastedRatioForDecodeAhead = 0.5;
    /// <summary>끝단 따라잡기가 캐시에 비워 두는 여유 페이지 수.</summary>
    internal const int ForegroundReservePages = 4;

    private readonly double _lookaheadSeconds;
    private readonly int _minAhead, _maxAhead, _maxBehind;

    internal AdaptivePrefetchPolicy()
        : this(lookaheadSeconds: 1.5, minAhead: 2, maxAhead: 24, maxBehind: 4)
    {
    }

    internal AdaptivePrefetchPolicy(double lookaheadSeconds, int minAhead, int maxAhead, int maxBehind)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(lookaheadSeconds);
        ArgumentOutOfRangeException.ThrowIfNegative(minAhead);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxAhead, minAhead);
        ArgumentOutOfRangeException.ThrowIfNegative(maxBehind);

        _lookaheadSeconds = lookaheadSeconds;
        _minAhead = minAhead;
        _maxAhead = maxAhead;
        _maxBehind = maxBehind;
    }

    /// <inheritdoc />
    public int Plan(in PageWindow window, in PipelineStats stats, in PlanContext context, Span<PageRequest> destination)
    {
        // A zero-length destination or an empty document yields no requests at all, not even the
        // current page.
        if (context.PageCount <= 0 || destination.IsEmpty) return 0;

        // 뽑을 수 있는 끝은 준비된 페이지까지다 — 0 개면 0 개다.
        // The last index that may be emitted is the lower of PageCount and PagesReady, minus one;
        // 10 pages with 3 ready gives last = 2.
        var last = Math.Min(context.PageCount, Math.Max(0, context.PagesReady)) - 1;
        if (last < 0) return 0;

        var velocity = window.PageVelocity;
        var fast = Math.Abs(velocity) >= FastFlipVelocity;
        var jumped = window.Intent == NavigationIntent.Jump;

        var requested = TierFor(context.RequestedTier, velocity, context.CoarserTierSavesWork);
        // TierFor has already lowered the tier by speed, and a fast flip lowers it one more step,
        // so above 8 pages/s the tier drops three steps before the byte cap is applied.
        var tier = PixelBudget.TierWithinCap(
            fast && context.CoarserTierSavesWork ? TierLadder.Coarser(requested) : requested,
            context.FullPageByteEstimate, context.SpeculativeByteCap);
        var perPage = PixelBudget.BytesAtTier(context.FullPageByteEstimate, tier);

        // Every emission below writes into queuing, so the cache budget bounds the total count
        // regardless of destination.Length.
        var room = RoomFor(in stats, perPage, destination.Length);
        var queuing = destination.Slice(0, room);

        var ahead = jumped ? _minAhead : AheadDepth(in stats);
        // A jump keeps the minimum ahead depth and only one page behind, and it skips
        // decode-ahead.
        var behind = jumped ? 1 : BehindDepth(ahead, in window);

        var fan = new Fan(tier, DirectionOf(in window), ahead, behind);

        // 보이는 페이지는 추정 tier 가 아니라 요청 tier 로 둔다.
        var count = context.SpeculationAllowed ? EmitVisible(in window, requested, last, queuing) : EmitFocused(in window, requested, last, queuing);

        if (context.SpeculationAllowed)
        {
            count = EmitDirectional(in window, in context, in fan, last, queuing, count);
            if (!jumped && ShouldDecodeAhead(in window, in stats))
                count = EmitDecodeAhead(in window, in context, in fan,
                    AdmitCount(in stats, perPage),
                    last, queuing, count);
        }
        // Emission order does not matter because the sort below fixes the final order; the sort is
        // stable, so equal ranks keep their emission order.
        Sort(queuing.Slice(0, count), window.CurrentIndex);
        return count;
    }

    /// <summary>방향 — 속도가 있으면 그 부호, 없으면 의도가 뒤쪽일 때만 아래쪽.</summary>
    internal static int DirectionOf(in PageWindow window) =>
        window.PageVelocity > 0.01f ? 1
        : window.PageVelocity < -0.01f ? -1
        : window.Intent == NavigationIntent.StepBackward ? -1
        : 1;

    /// <summary>
    /// 넘김 속도에 맞춘 qualitytier — 더 낮춘 tier 가 일을 줄일 때만 낮춘다.
    /// </summary>
    internal static ScaleTier TierFor(ScaleTier requested, float velocity, bool savesWork)
    {
        // Speeds from 4 to 8 pages/s drop one step and 8 or more drop two; the sign of velocity is
        // ignored.
        if (!savesWork) return requested;             // 낮춰 얻을 몫이 없는 자료는 낮추지 않는다
        var speed = Math.Abs(velocity);
        // 기준의 2배 이상이면 두 단계 낮춘다.
        if (speed >= FastFlipVelocity * 2) return TierLadder.CoarserBy(requested, 2);

        // 기준 이상 2배 미만이면 한 단계 낮춘다.
        return speed >= FastFlipVelocity ? TierLadder.Coarser(requested) : requested;
    }

    /// <summary>
    /// 멈췄을 때 <b>디코딩까지</b> 이어서 할 것인가.
    /// </summary>
    /// <remarks>
    /// 의도가 <b>멈춤</b>이어야 하고, 속도가 <see cref="ParkedVelocity"/> 보다 작아야 하며,
    /// 낭비율이 <see cref="MaxWastedRatioForDecodeAhead"/> 를 넘지 않아야 한다.
    /// </remarks>
    internal static bool ShouldDecodeAhead(in PageWindow window, in PipelineStats stats) =>
        window.Intent == NavigationIntent.Idle &&
        Math.Abs(window.PageVelocity) < ParkedVelocity &&
        stats.WastedDecodeRatio <= MaxWastedRatioForDecodeAhead;

    /// <summary>
    /// 끝단 따라잡기에 <b>디코드까지</b> 허락할 칸수 — 캐시의 빈 몫에 드는 페이지 수에서 여유 페이지를 빼고,
    /// 낭비율만큼 줄인다.
    /// </summary>
    internal static int AdmitCount(in PipelineStats stats, long tierBytes)
    {
        // For example, 100 MB free at 10 MB per page gives 10 pages, minus the reserve of 4,
        // leaving 6; a waste ratio of 0.5 then admits 3.
        var pages = PixelBudget.PagesFor(stats.Cache.FreeBytes, tierBytes) - ForegroundReservePages;
        if (pages <= 0) return 0;

        var useful = 1 - Math.Clamp(stats.WastedDecodeRatio, 0, 1);
        return (int)(pages * useful);
    }

    /// <summary>목록에 둘 칸수 — 캐시 예산에 드는 페이지 수로 묶되, 적어도 한 칸은 둔다.</summary>
    private static int RoomFor(in PipelineStats stats, long tierBytes, int capacity)
    {
        if (tierBytes > 0 && stats.Cache.BytesBudget > 0)
            return Math.Clamp(PixelBudget.PagesFor(stats.Cache.BytesBudget, tierBytes), 1, capacity);

        return capacity;
    }

    /// <summary>앞쪽으로 둘 칸수 — 미리 볼 시간 동안 만들 수 있는 페이지 수에서 낭비율·캐시 압박·밀린 일을 뺀다.</summary>
    private int AheadDepth(in PipelineStats stats)
    {
        var tail = stats.PageTailCostMs > 0
            ? stats.PageTailCostMs
            : DefaultTailCostMs;
        // With the defaults, 1.5 s / 96 ms is about 15.6 pages; a waste ratio of 0.5 gives 7.8,
        // and pressure above 0.9 halves that to 3.9. Waste is capped at 0.75, so this step alone
        // never reaches zero.
        var ahead = _lookaheadSeconds * 1000 / tail;
        ahead *= 1 - Math.Clamp(stats.WastedDecodeRatio, 0, 0.75);
        if (stats.Cache.Pressure > 0.9)
            ahead *= 0.5;

        // Pages already in flight are subtracted, then the result is clamped to [_minAhead,
        // _maxAhead].
        return Math.Clamp((int)Math.Round(ahead) - stats.OutstandingCount, _minAhead, _maxAhead);
    }

    /// <summary>뒤쪽으로 둘 칸수 — 뒤로 가는 중이면 앞쪽만큼, 아니면 그 4분의 1.</summary>
    private int BehindDepth(int ahead, in PageWindow window)
    {
        if (window.Intent == NavigationIntent.StepBackward || window.PageVelocity < -0.01f)
            return Math.Min(_maxBehind, Math.Max(1, ahead));

        // Moving forward, the behind depth is a quarter of ahead, e.g. ahead 12 gives 3, always at
        // least 1 and at most _maxBehind.
        return Math.Min(_maxBehind, Math.Max(1, ahead / 4));
    }

    /// <summary>보이는 페이지들을 현재 우선순위로 넣는다.</summary>
    private static int EmitVisible(in PageWindow window, ScaleTier tier, int last, Span<PageRequest> destination)
    {
        var first = Math.Clamp(Math.Min(window.VisibleFirst, window.CurrentIndex), 0, last);
        var end = Math.Clamp(Math.Max(window.VisibleLast, window.CurrentIndex), 0, last);
        var count = 0;
        for (var index = first; index <= end && count < destination.Length; index++)
            destination[count++] = new PageRequest(index, RequestPriority.Current, tier, 0);
        return count;
    }

    /// <summary>현재 페이지 하나만 넣는다.</summary>
    private static int EmitFocused(in PageWindow window, ScaleTier tier, int last, Span<PageRequest> destination)
    {
        if (destination.IsEmpty)
            return 0;

        var index = Math.Clamp(window.CurrentIndex, 0, last);
        destination[0] = new PageRequest(index, RequestPriority.Current, tier, 0);
        return 1;
    }

    /// <summary>보이는 범위의 앞쪽·뒤쪽 페이지를 넣는다.</summary>
    private static int EmitDirectional(
        in PageWindow window,
        in PlanContext context,
        in Fan fan,
        int last,
        Span<PageRequest> destination,
        int count)
    {
        var currentFirst = Math.Clamp(Math.Min(window.VisibleFirst, window.CurrentIndex), 0, last);
        var currentEnd = Math.Clamp(Math.Max(window.VisibleLast, window.CurrentIndex), 0, last);

        // 앞쪽: 진행 방향의 끝에서부터.
        var aheadEdge = fan.Forward > 0 ? currentEnd : currentFirst;
        for (var step = 1; step <= fan.Ahead && count < destination.Length; step++)
        {
            var index = aheadEdge + fan.Forward * step;
            // The unsigned cast rejects negative indices and indices past last in a single
            // comparison.
            if ((uint)index <= (uint)last)
                destination[count++] = new PageRequest(index, RequestPriority.Ahead, fan.Tier, context.SpeculativeByteCap);
        }

        // 뒤쪽: 반대쪽 끝에서부터.
        var behindEdge = fan.Forward > 0 ? currentFirst : currentEnd;
        for (var step = 1; step <= fan.Behind && count < destination.Length; step++)
        {
            var index = behindEdge - fan.Forward * step;
            if ((uint)index <= (uint)last)
                destination[count++] = new PageRequest(index, RequestPriority.Behind, fan.Tier, context.SpeculativeByteCap);
        }

        return count;
    }

    /// <summary>앞쪽·뒤쪽 범위 바깥의 끝단에서 양쪽으로 번갈아 유휴 요청을 넣는다.</summary>
    private static int EmitDecodeAhead(
        in PageWindow window,
        in PlanContext context,
        in Fan fan,
        int admit,
        int last,
        Span<PageRequest> destination,
        int count)
    {
        var currentFirst = Math.Min(window.VisibleFirst, window.CurrentIndex);
        var currentEnd = Math.Max(window.VisibleLast, window.CurrentIndex);
        var aheadEdge = (fan.Forward > 0 ? currentEnd : currentFirst) + fan.Forward * fan.Ahead;
        var behindEdge = (fan.Forward > 0 ? currentFirst : currentEnd) - fan.Forward * fan.Behind;

        // 끝단은 이미 넣은 범위 바깥에서 시작한다.
        var forward = Math.Max(context.DecodeAheadForward, Math.Max(aheadEdge, behindEdge) + 1);
        var backward = Math.Min(context.DecodeAheadBackward, Math.Min(aheadEdge, behindEdge) - 1);

        var generated = 0;
        var step = 0;
        while (generated < admit && count < destination.Length)
        {
            var forwardIndex = forward + step;
            var backwardIndex = backward - step;
            // The loop stops only when both sides have left [0, last]; while one side is still in
            // range it keeps stepping.
            if ((uint)forwardIndex > (uint)last && (uint)backwardIndex > (uint)last)
                break;

            if ((uint)forwardIndex <= (uint)last)
            {
                destination[count++] = new PageRequest(forwardIndex, RequestPriority.Idle, fan.Tier, context.SpeculativeByteCap);
                generated++;
            }

            // The admit and capacity checks are repeated because the forward emission may already
            // have used up the last allowance.
            if (generated < admit && count < destination.Length && (uint)backwardIndex <= (uint)last)
            {
                destination[count++] = new PageRequest(backwardIndex, RequestPriority.Idle, fan.Tier, context.SpeculativeByteCap);
                generated++;
            }

            step++;
        }

        return count;
    }

    /// <summary>우선순위, 그다음 현재 페이지와의 거리 순으로 정렬한다(삽입 정렬, 안정).</summary>
    private static void Sort(Span<PageRequest> requests, int currentIndex)
    {
        for (var index = 1; index < requests.Length; index++)
        {
            var current = requests[index];
            var rank = Rank(current, currentIndex);
            var cursor = index - 1;
            while (cursor >= 0 && Rank(requests[cursor], currentIndex) > rank)
            {
                requests[cursor + 1] = requests[cursor];
                cursor--;
            }
            requests[cursor + 1] = current;
        }
    }

    /// <summary>우선순위를 위 비트에, 거리를 아래 20비트에 둔 순위.</summary>
    private static int Rank(in PageRequest request, int currentIndex) =>
        ((int)request.Priority << 20) | Math.Min(0xFFFFF, Math.Abs(request.Index - currentIndex));

    int IPrefetchPolicy.Plan(in PageWindow window, in PipelineStats stats, in PlanContext context, Span<PageRequest> destination)
        => Plan(in window, in stats, in context, destination);

    /// <summary>
    /// 앞쪽·뒤쪽 목록의 바탕 — tier · 방향 · 앞쪽 칸수 · 뒤쪽 칸수를 한 덩이로 넘긴다.
    /// </summary>
    private readonly record struct Fan(ScaleTier Tier, int Forward, int Ahead, int Behind);
}
