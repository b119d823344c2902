namespace XView.Core.Filing;

/// <summary>
/// What a filing does when the destination folder already holds the source's file name.
/// </summary>
/// <remarks>
/// A name collision is the one failure a guess cannot cost us data over: the occupant may be an
/// unrelated image happening to share a name. So nothing here ever overwrites. Adding a value
/// is safe, and changing what one means is not.
/// </remarks>
public enum CollisionPolicy
{
    /// <summary>Place the file under the next free <c>name (N).ext</c>.</summary>
    AutoSuffix = 0,

    /// <summary>Leave it where it is and say so; the destination is never touched.</summary>
    Skip = 1,

    /// <summary>Fail with the name, so the host reports explicitly.</summary>
    Report = 2,
}
