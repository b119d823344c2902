namespace XView.App.Controls;

/// <summary>
/// Surface the slot buttons need from the shell, kept behind an interface so the
/// control is testable without a window.
/// </summary>
public interface IFilingSlotCommands
{
    /// <summary>
    /// Moves the open book's ORIGINAL file into the numbered slot, or puts it
    /// back when it is already there. Never routed through the keyboard: a
    /// question must not be reachable — or answerable — as a hotkey on a window
    /// the user may have left in full-screen.
    /// </summary>
    void FileToSlot(int slotNumber);
}
