using System.Buffers;
using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;

namespace XView.Core.Zip;

/// <summary>
/// 로컬 파일 헤더에서 데이터 시작 오프셋을 계산한다. 중앙 디렉터리의 로컬 헤더 오프셋은
/// 분할 아카이브에서 믿지 않으며, 로컬 헤더의 이름/엑스트라 길이로 데이터 시작을 구한다.
/// </summary>
internal static class ZipLocalHeaderReader
{
    private const uint LocalFileHeaderSignature = 0x04034B50;
    private const int LocalFileHeaderLength = 30;

    /// <summary>
    /// 로컬 헤더를 읽어 데이터 오프셋을 반환한다. 실패하면 -1.
    /// <paramref name="localHeaderOffset"/>은 파일 안에서의 절대 오프셋이다.
    /// </summary>
    public static async ValueTask<long> ResolveDataOffsetAsync(
        SafeFileHandle handle, long localHeaderOffset, long archiveLength, CancellationToken ct)
    {
        // The fixed 30-byte header has to fit entirely inside the file before anything is read.
        if (localHeaderOffset < 0 || localHeaderOffset + LocalFileHeaderLength > archiveLength)
        {
            return -1;
        }

        var rented = ArrayPool<byte>.Shared.Rent(LocalFileHeaderLength);

        try
        {
            var destination = rented.AsMemory(0, LocalFileHeaderLength);
            var read = await OffsetBlockReader.FillAsync(handle, destination, localHeaderOffset, ct).ConfigureAwait(false);
            // The span covers the whole rented array, which can be longer than 30 bytes, but only
            // offsets below 30 are read from it.
            var header = rented.AsSpan();

            if (read < LocalFileHeaderLength || BinaryPrimitives.ReadUInt32LittleEndian(header) != LocalFileHeaderSignature)
            {
                return -1;
            }

            // Name and extra lengths come from the local header, not the central directory,
            // because the two can differ and the data starts after the local copy.
            var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(header[26..]);
            var extraLength = BinaryPrimitives.ReadUInt16LittleEndian(header[28..]);
            // The sum is at most offset + 30 + 65535 + 65535, so it cannot overflow a long for any
            // valid offset.
            var dataOffset = localHeaderOffset + LocalFileHeaderLength + nameLength + extraLength;

            // A data offset at or past the archive end leaves no room for a body, so it is treated
            // as a failure.
            return dataOffset >= archiveLength ? -1 : dataOffset;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }
}
