/*
 * Carries the outcome of fetching a book neighborhood: on success a non-null neighborhood, on
 * failure an error kind with optional detail text. Ok and Fail are the only ways in, and each
 * checks its own side, so IsSuccess follows from Error alone.
 */
namespace XView.Core.Library;

/// <summary>
/// 책 이웃을 받은 결과.<para>
/// 실패를 빈 이웃으로 속이지 않고 오류 종류와 설명으로 가른다.</para>
/// </summary>
public readonly struct BookNeighborhoodResult
{
    private BookNeighborhoodResult(BookNeighborhood neighborhood, NeighborhoodError error, string detail)
    {
        Neighborhood = neighborhood;
        Error = error;
        Detail = detail;
    }

    public BookNeighborhood Neighborhood { get; }

    public NeighborhoodError Error { get; }

    public string Detail { get; }

    public bool IsSuccess => Error == NeighborhoodError.None;

    public static BookNeighborhoodResult Ok(BookNeighborhood neighborhood)
    {
        ArgumentNullException.ThrowIfNull(neighborhood);
        return new BookNeighborhoodResult(neighborhood, NeighborhoodError.None, null);
    }

    public static BookNeighborhoodResult Fail(NeighborhoodError error, string detail = null)
    {
        if (error == NeighborhoodError.None)
        {
            // Reserving None for Ok keeps a failed result from reading as success while holding no
            // neighborhood.
            throw new ArgumentOutOfRangeException(nameof(error), "실패 결과에 None 을 쓸 수 없다.");
        }
        // Neighborhood is null here, so callers check IsSuccess before reading it.
        return new BookNeighborhoodResult(null, error, detail);
    }
}
