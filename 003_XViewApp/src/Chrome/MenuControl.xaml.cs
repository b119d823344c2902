/*
 * Event data carrying a single pin flag, fixed at construction.
 */
namespace XView.App.Chrome;

public sealed class MenuPinChangedEventArgs(bool isPinned) : EventArgs
{
    public bool IsPinned { get; } = isPinned;
}
