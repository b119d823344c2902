namespace XView.App.Dialogs;

/// <summary>성능 대화 상자의 숫자 표시. 페이지 수는 책마다 다르지만, 친숙한 기준을 함께 적어 추측 가능한 값으로 보이게 한다.</summary>
public static class PixelBudgetText
{
    public const long BytesPerMegabyte = 1_048_576;
    const long AveragePageBytes = 14_700_000;
    const int MedianBookPages = 36;

    // 한 쪽 평균 크기를 보일 때 쓰는 십진 MB.
    const double DisplayBytesPerMegabyte = 1e6;

    /// <summary>
    /// Zero or a negative value gives 0 bytes, which Describe shows as a dash. For example, 512 MB
    /// is 536,870,912 bytes.
    /// </summary>
    public static long BytesOf(int megabytes) => megabytes > 0 ? megabytes * BytesPerMegabyte : 0;

    public static string Describe(long bytes)
    {
        if (bytes <= 0) return "—";
        // Pages are floored. For example, 1024 MB is 1,073,741,824 bytes, which gives 73 pages and
        // about 2.0 books of 36 pages.
        long pages = bytes / AveragePageBytes;
        double books = pages / (double)MedianBookPages;
        // Page size uses decimal MB, so it reads as 14.7 MB, while the budget itself uses binary
        // MB.
        double averageMegabytes = AveragePageBytes / DisplayBytesPerMegabyte;
        return $"{bytes / BytesPerMegabyte}MB — 디코딩된 페이지 약 {pages}쪽. 중앙값 {MedianBookPages}쪽짜리 책으로 {books:F1}권 분량입니다 (한 쪽 평균 {averageMegabytes:F1}MB).";
    }
}
