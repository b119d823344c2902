/*
 * Holds the outcome of a bake: a width and height on success, or an error code, an optional detail
 * text and zero dimensions on failure. Ok and Fail build values through the private constructor,
 * and IsSuccess is true only when Error is None.
 */
namespace XView.Core.Raster;

public readonly record struct BakeResult
{
    private BakeResult(int width, int height, BakeError error, string? detail)
    {
        Width = width;
        Height = height;
        Error = error;
        Detail = detail;
    }

    public int Width { get; }

    public int Height { get; }

    public BakeError Error { get; }

    public string? Detail { get; }

    public bool IsSuccess
    {
        get { return Error == BakeError.None; }
    }

    public static BakeResult Ok(int width, int height)
    {
        return new BakeResult(width, height, BakeError.None, null);
    }

    public static BakeResult Fail(BakeError error, string? detail = null)
    {
        // Fail rejects None, so a value made by Fail never reports success.
        if (error == BakeError.None)
        {
            throw new ArgumentOutOfRangeException(nameof(error), "실패 결과에 None 을 쓸 수 없다.");
        }

        return new BakeResult(0, 0, error, detail);
    }
}
