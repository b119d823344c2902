/*
 * Holds the result of listing an archive at open time. On success it has the entry facts and the
 * solid and complete flags; on failure it has an error with detail text and an empty entry array.
 */
using SharpCompress.Archives;
using XView.Abstractions;

namespace XView.Core.Archives;

/// <summary>목록 나열의 검증 결과.</summary>
internal sealed class ArchiveInspection
{
    public required ArchiveEntryFacts[] Entries { get; init; }

    public required bool IsSolid { get; init; }

    /// <summary>라이브러리가 완료됐다고 판단했는지. 다중 볼륨·분산 항목이면 false.</summary>
    public required bool IsComplete { get; init; }

    public OpenError Error { get; init; }

    public string? Detail { get; init; }

    /// <summary>
    /// Success is judged only by Error, so an instance built without setting Error counts as
    /// successful.
    /// </summary>
    public bool IsSuccess => Error == OpenError.None;

    public static ArchiveInspection Failed(OpenError error, string detail) =>
        new()
        {
            Entries = [],
            IsSolid = false,
            IsComplete = false,
            Error = error,
            Detail = detail
        };
}
