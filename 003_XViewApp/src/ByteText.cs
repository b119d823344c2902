/*
 * Formats a byte count as a size string in 1024-based units with one decimal, so 1536 gives 1.5
 * KB; zero or negative gives 0 B.
 */
namespace XView.App;

internal static class ByteText
{
    private const long Kilo = 1024;
    private const long Mega = Kilo * 1024;
    private const long Giga = Mega * 1024;

    /// <summary>사람이 읽는 용량 표기.</summary>
    internal static string Describe(long bytes) => bytes switch
    {
        <= 0 => "0 B",
        >= Giga => $"{bytes / (double)Giga:F1} GB",
        >= Mega => $"{bytes / (double)Mega:F1} MB",
        < Kilo => $"{bytes} B",
        _ => $"{bytes / (double)Kilo:F1} KB",
    };
}
