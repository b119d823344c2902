namespace XView.Abstractions;

/// <summary>페이지 바이트 가용성이다.</summary>
public enum PageAvailability
{
    None,
    /// <summary>
    /// Partial means only some bytes are available, for example just the header.
    /// </summary>
    Partial,
    Full,
    Failed
}
