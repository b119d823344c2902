using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace XView.Core.Raster;

/// 원본 경로에서 캐시 파일 이름을 만드는 자리.
///
/// 이름에서 원본으로 돌아오지 않는다 — 원본의 신원(이름·크기·시각)을 이름으로 바꾸는 일만 여기에 둔다.
public static class RasterCacheKey
{
    public const string Extension = ".baked.tif";

    private const int NameBytes = 16; // 128비트 — 이웃 이미지와 충돌하지 않는 데는 이것으로 넉넉하다. 더 긴 이유가 없다.
    // 바이트 배치를 바꾸면 올려야 하는 자리 — 어긋나면 옛 표제가 새 서식의 의미로 읽힌다.
    private const int BakeFormatVersion = 2;

    /// 원본의 경로·크기·수정 시각으로 이름을 정한다 — 셋 다 쓰는 것은, 덮어쓴 이미지가 이전 캐시에 다시 맞지 않게 하려는 것이다.
    public static string NameFor(string fullPath, long length, DateTimeOffset lastWriteUtc)
    {
        ArgumentException.ThrowIfNullOrEmpty(fullPath);
        // Upper-casing uses invariant rules, so the name does not change with the current culture.
        var normalized = fullPath.ToUpperInvariant();  // 대소문자만 다른 같은 경로에 같은 이름 — Windows는 한 파일로 다루고 캐시도 한 장이어야 한다.
        var byteCount = Encoding.UTF8.GetByteCount(normalized);
        // The buffer is path bytes, then length, then UTC ticks, then format version, all
        // little-endian; changing the order or widths changes every name.
        var identity = new byte[byteCount + sizeof(long) + sizeof(long) + sizeof(int)];
        Encoding.UTF8.GetBytes(normalized, identity);
        BinaryPrimitives.WriteInt64LittleEndian(identity.AsSpan(byteCount), length);
        // UtcTicks makes the same instant give the same name whatever offset the timestamp
        // carries.
        BinaryPrimitives.WriteInt64LittleEndian(identity.AsSpan(byteCount + sizeof(long)), lastWriteUtc.UtcTicks);
        BinaryPrimitives.WriteInt32LittleEndian(identity.AsSpan(byteCount + sizeof(long) + sizeof(long)), BakeFormatVersion);

        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(identity, hash);
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{Convert.ToHexStringLower(hash[..NameBytes])}{Extension}");
    }

    /// 디렉터리에서 본 이 파일이 캐시인지.
    public static bool IsCacheName(string name) =>
        !string.IsNullOrEmpty(name)
        && name.EndsWith(Extension, StringComparison.Ordinal)
        && name.Length == NameBytes * 2 + Extension.Length;
}
