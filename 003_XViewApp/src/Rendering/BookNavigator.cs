using XView.Abstractions;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.App.Rendering;

/// <summary>같은 책 안의 탐색을 보기 방식의 규칙에 맞춰 돌린다. 책·화면 없이 규칙만 한다.</summary>
/// <remarks>묶음 보기의 짝 옮김과 연결 보기의 화면 옮김은 입력 장치와 무관한 규칙이다.</remarks>
internal static class BookNavigator
{
    /// <summary>좌우 키를 읽는 방향에 맞는 넘김 방향으로 바꾼다.</summary>
    public static int StepForKey(bool towardRight, ReadingDirection direction) =>
        direction == ReadingDirection.RightToLeft
            ? (towardRight ? -1 : +1)
            : (towardRight ? +1 : -1);

    /// <summary>현재 보는 방식의 단위로 옮긴다(묶음은 짝 단위, 연결 보기는 화면 단위).</summary>
    public static void Step(BookView book, int delta)
    {
        ArgumentNullException.ThrowIfNull(book);
        // A zero step or an empty book is ignored so Intent is not overwritten.
        if (delta == 0 || book.PageCount <= 0) return;

        if (book.ModeKind == ViewModeKind.Webtoon)
        {
            // 연결 보기는 쪽이 아니라 화면 단위다.
            ScrollByScreens(book, delta);
            return;
        }

        int target = book.ModeKind == ViewModeKind.Spread
            ? NextPairIndex(book, delta)
            : book.CurrentIndex + delta;
        // The target may fall outside the book; GoTo clamps it to the first or last page.
        GoTo(book, target, delta > 0 ? NavigationIntent.StepForward : NavigationIntent.StepBackward);
    }

    /// <summary>큰 이동 — 건너뛸 쪽은 <see cref="PageJumpTarget"/>이 정한다.</summary>
    public static void JumpPages(BookView book, bool forward)
    {
        ArgumentNullException.ThrowIfNull(book);
        if (book.PageCount <= 0) return;

        int target = PageJumpTarget.Resolve(book.CurrentIndex, book.PageCount, forward);
        GoTo(book, target, forward ? NavigationIntent.StepForward : NavigationIntent.StepBackward);
    }

    /// <summary>쪽으로 직접 옮긴다(처음·끝·이어 보기).</summary>
    public static void GoTo(BookView book, int index, NavigationIntent intent)
    {
        ArgumentNullException.ThrowIfNull(book);
        if (book.PageCount <= 0) return;

        // Clamping means a step past either end lands on that end instead of failing.
        int target = Math.Clamp(index, 0, book.PageCount - 1);
        book.CurrentIndex = target;
        book.Intent = intent;
        if (book.ModeKind == ViewModeKind.Webtoon)
        {
            // 다른 쪽으로 직접 옮긴 뒤에도 지난 화면 위치가 남지 않게 한다.
            book.Webtoon.ScrollTo(book.Webtoon.Extent.OffsetOf(target));
        }
    }

    /// <summary>세로로 옮긴다. 연결 보기는 본문을 굴리고, 다른 보기는 더 옮길 수 없으면 다음·이전 쪽으로 넘긴다.</summary>
    public static void ScrollBy(BookView book, float dipDelta)
    {
        ArgumentNullException.ThrowIfNull(book);
        if (!float.IsFinite(dipDelta) || dipDelta == 0f) return;

        if (book.ModeKind == ViewModeKind.Webtoon)
        {
            // 연결 본문은 배율을 뺀 값으로 굴린다.
            float zoom = book.Viewport.Transform.Zoom > 0f ? book.Viewport.Transform.Zoom : 1f;
            // A zero or negative zoom is treated as 1 so the division stays finite.
            book.Webtoon.ScrollBy(dipDelta / zoom);
            book.Intent = NavigationIntent.Scroll;
            return;
        }

        // A page turn below waits for the frame that measures the new page; until then the
        // viewport still holds the page left, whose edge would turn again.
        if (book.PendingEdge != 0f) return;

        var before = book.Viewport.Transform;
        book.Viewport.PanBy(0f, -dipDelta);                     // 글 안에서는 문서가 손을 따라간다.
        // An unchanged PanY means the viewport hit its edge, which is what turns a scroll into a
        // page turn.
        bool moved = book.Viewport.Transform.PanY != before.PanY;
        if (!moved)
        {
            // 더는 못 올라가거나 내려가는 쪽 — 책장으로 넘긴다.
            int from = book.CurrentIndex;
            Step(book, dipDelta > 0f ? +1 : -1);
            // The turned-to page shows from its top going forward and from its bottom going back;
            // the frame that measures that page pans to the edge (FrameComposer.Compose).
            if (book.CurrentIndex != from)
                book.PendingEdge = dipDelta > 0f ? float.PositiveInfinity : float.NegativeInfinity;
            return;
        }

        book.Intent = NavigationIntent.Scroll;
    }

    /// <summary>마우스 휠 눈금만큼 옮긴다.</summary>
    public static void Wheel(BookView book, float notches)
    {
        ArgumentNullException.ThrowIfNull(book);

        // 한 눈금은 보이는 화면의 1/4이다.
        ScrollBy(book, notches * book.Viewport.ViewportDipHeight * WheelScrollFraction);
    }

    private const float WheelScrollFraction = 0.25f;

    private static void ScrollByScreens(BookView book, int delta)
    {
        var before = book.Viewport.Transform;
        float zoom = before.Zoom > 0f ? before.Zoom : 1f;
        // One step moves one viewport height in content units: 2 steps at zoom 2 in a 1000 DIP
        // view scroll 1000 content units.
        book.Webtoon.ScrollBy(delta * book.Viewport.ViewportDipHeight / zoom);
        book.Intent = delta > 0 ? NavigationIntent.StepForward : NavigationIntent.StepBackward;
    }

    /// <summary>묶음 보기에서 <paramref name="delta"/> 짝만큼 옮긴 쪽 위치.</summary>
    private static int NextPairIndex(BookView book, int delta)
    {
        var sizes = book.Sizes.Sizes;
        // Without known sizes there is no pairing, so it falls back to single-page steps.
        if (sizes.IsEmpty) return book.CurrentIndex + delta;

        int probe = book.CurrentIndex;
        int steps = Math.Abs(delta);
        for (int n = 0; n < steps; n++)
        {
            var options = book.Spread.Options;
            var pair = SpreadPairing.PairContaining(sizes, ref options, probe);
            // Forward moves past the pair's last page (First when solo); backward moves just
            // before its first page.
            int next = delta > 0 ? (pair.IsSolo ? pair.First : pair.Second) + 1 : pair.First - 1;
            // The unsigned compare catches both -1 and Length in one test.
            if ((uint)next >= (uint)sizes.Length) return next; // 범위 밖 — 호출부가 처음/끝으로 다듬는다
            probe = next;
        }
        return probe;
    }
}
