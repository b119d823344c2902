namespace XView.Abstractions;

/// <summary>리더가 지금 보는 창의 스냅숏이다. 스케줄러가 무엇을 먼저 읽을지 정한다.</summary>
public readonly struct PageWindow
{
    public PageWindow(
        int currentIndex,
        int visibleFirst,
        int visibleLast,
        ReadingDirection direction,
        int targetPixelWidth,
        int targetPixelHeight,
        float pageVelocity,
        float firstVisibleOffset,
        NavigationIntent intent)
    {
        CurrentIndex = currentIndex;
        VisibleFirst = visibleFirst;
        VisibleLast = visibleLast;
        ReadingDirection = direction;
        TargetPixelWidth = targetPixelWidth;
        TargetPixelHeight = targetPixelHeight;
        PageVelocity = pageVelocity;
        FirstVisibleOffset = firstVisibleOffset;
        Intent = intent;
    }

    public int CurrentIndex { get; }

    public int VisibleFirst { get; }

    public int VisibleLast { get; }

    public ReadingDirection ReadingDirection { get; }

    public int TargetPixelWidth { get; }

    public int TargetPixelHeight { get; }

    /// <summary>초당 넘긴 쪽 수다. 음수는 뒤로 가는 중이다.</summary>
    public float PageVelocity { get; }

    /// <summary>첫 보이는 쪽이 창 위로 밀려난 비율이다.</summary>
    public float FirstVisibleOffset { get; }

    public NavigationIntent Intent { get; }
}
