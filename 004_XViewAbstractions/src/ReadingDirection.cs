/*
 * Lists the directions pages are read: horizontal either way, or vertical.
 */
namespace XView.Abstractions;

/// <summary>보기 방향이다.</summary>
public enum ReadingDirection
{
    LeftToRight,
    RightToLeft,
    TopToBottom
}
