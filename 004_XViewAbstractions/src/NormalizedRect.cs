namespace XView.Abstractions;

/// <summary>원본 안의 부분 사각형이다. 각 값은 0..1 로 정규화된다.</summary>
public readonly record struct NormalizedRect(float Left, float Top, float Right, float Bottom)
{
    /// <summary>원본 전체(0,0,1,1)다.</summary>
    public static NormalizedRect Full => new(0f, 0f, 1f, 1f);

    public float Width => Right - Left;

    public float Height => Bottom - Top;

    public bool IsFull => this == Full;
}
