namespace XView.Core.Filing;

/// <summary>
/// What the shell did with a deleted book file.
/// </summary>
public enum BookDeleteAction
{
    /// <summary>
    /// Pairs with a refusal, since nothing was done to the file.
    /// </summary>
    None,
    Recycle,
    Permanent,
}

/// <summary>
/// Why a ⌘+Del was refused.
/// </summary>
public enum BookDeleteError
{
    /// <summary>
    /// Any value other than None means the file was not deleted.
    /// </summary>
    None,
    NoBook,
    Canceled,
    NotFound,
    Locked,
    AccessDenied,
    ShellFailed,
    /// <summary>
    /// Same rule as the duplicate sweep: recycling was unavailable and the switch to a permanent
    /// delete was not confirmed.
    /// </summary>
    WouldBePermanent,
}

/// <summary>
/// How a ⌘+Del will go, decided by the user's delete settings.
/// </summary>
/// <remarks>
/// <c>RecycleSilently</c> sends the current book's file to the Recycle Bin with no dialog.
/// <c>RecycleAfterConfirm</c> asks first. <c>DeletePermanently</c> bypasses the Recycle Bin.
/// </remarks>
public enum BookDeleteMode
{
    RecycleSilently,
    RecycleAfterConfirm,
    DeletePermanently,
}
