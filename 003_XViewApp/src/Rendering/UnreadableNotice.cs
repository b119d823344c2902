using System;

namespace XView.App.Rendering;

/// <summary>
/// 읽을 수 없는 상태를 알릴지 가른다. 새로 읽을 수 없게 되었거나,
/// 읽을 수 없는 채로 현재 쪽이나 책 이름이 바뀐 때만 참을 낸다.
/// </summary>
public static class UnreadableNotice
{
    /// <summary>
    /// Announces when a page becomes unreadable, and again when the page index or title changes
    /// while it stays unreadable. Repeated frames of the same state stay silent.
    /// </summary>
    public static bool ShouldAnnounce(in FrameStatus previous, in FrameStatus current) =>
        current.IsUnreadable
        && (!previous.IsUnreadable
            || previous.CurrentIndex != current.CurrentIndex
            || !string.Equals(previous.Title, current.Title, StringComparison.Ordinal));
}
