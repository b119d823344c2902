using System.Diagnostics;

namespace XView.Abstractions;

/// <summary>중앙 픽셀 영역으로 표시할 대역이다.</summary>
[DebuggerDisplay("{ToString(),nq}")]
public readonly record struct BandRequest
{
    /// <summary>
    /// Values are stored as given; nothing is checked here, so callers test IsValid or IsWithin
    /// before use.
    /// </summary>
    public BandRequest(int Left, int Top, int Width, int Height)
    {
        this.Left = Left;
        this.Top = Top;
        this.Width = Width;
        this.Height = Height;
    }

    /// <summary>대역의 왼쪽 중앙 픽셀 좌표다.</summary>
    public int Left { get; init; }

    /// <summary>대역의 위쪽 중앙 픽셀 좌표다.</summary>
    public int Top { get; init; }

    /// <summary>대역의 중앙 픽셀 너비다.</summary>
    public int Width { get; init; }

    /// <summary>대역의 중앙 픽셀 높이다.</summary>
    public int Height { get; init; }

    /// <summary>내부 픽셀 크기이며 값 0은 계약 위반이다.</summary>
    public bool IsValid => Left >= 0 && Top >= 0 && Width > 0 && Height > 0;

    /// <summary>중앙 페이지 경계 안임을 판정한다.</summary>
    public bool IsWithin(PageDimensions size) => IsValid
        && (long)Left + Width <= size.Width && (long)Top + Height <= size.Height;

    /// <summary>
    /// Prints as "left,top widthxheight", so a band at 10,20 of 300 by 400 shows as "10,20
    /// 300x400".
    /// </summary>
    public override string ToString() => $"{Left},{Top} {Width}x{Height}";

    /// <summary>
    /// Parameter order matches the constructor, so positional patterns read left, top, width,
    /// height.
    /// </summary>
    public void Deconstruct(out int Left, out int Top, out int Width, out int Height)
    {
        Left = this.Left;
        Top = this.Top;
        Width = this.Width;
        Height = this.Height;
    }
}
