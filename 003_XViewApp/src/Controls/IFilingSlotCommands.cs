namespace XView.App.Controls;

/// <summary>
/// Surface the slot buttons need from the shell, kept behind an interface so the
/// control is testable without a window.
/// </summary>
public interface IFilingSlotCommands
{
    /// <summary>
    /// Moves the open book's ORIGINAL file into the numbered slot, or puts it
    /// back when it is already there.
    /// </summary>
    void FileToSlot(int slotNumber);
}
