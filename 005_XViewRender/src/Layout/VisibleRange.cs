namespace XView.Render.Layout;

/// <summary>
/// Which pages a pagination makes visible, expressed as content indices so it
/// cannot be confused with a view index.
/// </summary>
public readonly record struct VisibleRange(
    int CurrentIndex,
    int First,
    int Last,
    float FirstOffset)
{
    /// <summary>No pages visible.</summary>
    public static VisibleRange None => new(-1, -1, -1, 0f);

    /// <summary>The number of pages the range spans.</summary>
    public int Count => First >= 0 && Last >= First ? Last - First + 1 : 0;

    /// <summary>True when the range spans no pages.</summary>
    public bool IsEmpty => Count == 0;
}
