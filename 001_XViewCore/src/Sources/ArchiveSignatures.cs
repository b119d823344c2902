namespace XView.Core.Sources;

/// <summary>
/// 형식을 확정한 선두 바이트를 다른 형식의 전용 서명으로 되돌아 보지 않게 막는 판정.
/// 한 형식만 받는 포트들이 공유하며, 폴더는 모든 형식을 거르지만 지원 범위 밖의 파일 이름으로
/// 떠넘기던 경계를 서명으로 드러낸다.
/// </summary>
internal static class ArchiveSignatures
{
    private static ReadOnlySpan<byte> RarPrefix => "Rar!"u8;
    /// <summary>
    /// These byte sequences are compared only as prefixes; a header shorter than one of them never
    /// matches it.
    /// </summary>
    private static ReadOnlySpan<byte> SevenZip => [0x37, 0x7A, 0xBC, 0xAF];
    private static ReadOnlySpan<byte> Png => [0x89, 0x50, 0x4E, 0x47];
    private static ReadOnlySpan<byte> Jpeg => [0xFF, 0xD8, 0xFF];

    /// <summary>호출자가 아는 서명 하나로는 정체를 정할 수 없는 형식의 파일.</summary>
    public static bool IsForeign(ReadOnlySpan<byte> header)
    {
        // Any known archive or image lead bytes count as foreign, so a port that accepts one
        // format can turn away the others.
        return header.StartsWith("PK"u8)
               || header.StartsWith(RarPrefix)
               || header.StartsWith(SevenZip)
               || header.StartsWith(Png)
               || header.StartsWith("RIFF"u8)
               || header.StartsWith(Jpeg)
               || header.StartsWith("GIF8"u8);
    }
}
