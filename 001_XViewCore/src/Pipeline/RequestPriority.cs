namespace XView.Core.Pipeline;

/// <summary>
/// How urgent a <see cref="PageRequest"/> is. Stored in the job so it can be read afterwards.
/// </summary>
internal enum RequestPriority
{
    /// <summary>The visible page. Always first.</summary>
    Current = 0,

    /// <summary>Pages ahead of the motion direction — where the reader is going.</summary>
    Ahead = 1,

    /// <summary>Pages behind the motion direction — kept warm for a quick step back.</summary>
    Behind = 2,

    /// <summary>Speculative work: neighbouring books the policy is only guessing about.</summary>
    Idle = 3,
}
