using XView.Abstractions;
using XView.Core.Archives;

namespace XView.Core.Sources;

/// <summary>
/// .rar 묶음보기를 여는 창고.
/// </summary>
public sealed class RarPageSourceFactory : IPageSourceFactory
{
    public const int RecommendedPriority = 100;

    public string Name => "rar";

    public bool CanOpen(in SourceProbe probe)
    {
        if (probe.IsDirectory)
        {
            return false;
        }

        var header = probe.Header;
        // Four bytes is the least needed before signature checks are trusted; shorter headers fall
        // through to the extension check.
        if (header.Length >= 4)
        {
            // RAR 4 and RAR 5 markers share a prefix and differ in the version bytes; the
            // extension is ignored when the signature matches.
            if (header.StartsWith(Rar4Signature) || header.StartsWith(Rar5Signature))
            {
                return true;
            }

            // 다른 형식의 서명이면 확장자가 맞아도 rar 로 받지 않는다. CBZ 에 .cbr 이 붙은 경우다.
            if (ArchiveSignatures.IsForeign(header))
            {
                return false;
            }
        }

        // 머리글이 짧거나 서명을 알 수 없으면 확장자로 판정한다.
        return HasRarExtension(probe.Path);
    }

    public ValueTask<OpenResult> OpenAsync(BookId id, string path, in OpenOptions options, CancellationToken ct)
        => ArchiveSourceOpener.OpenAsync(ArchiveFormat.Rar, id, path, options, ct);

    private static ReadOnlySpan<byte> Rar4Signature => [0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00];

    private static ReadOnlySpan<byte> Rar5Signature => [0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00];

    private static bool HasRarExtension(ReadOnlySpan<char> path)
    {
        // The check is an exact suffix match, so a multi-part name like ".part1.rar" still
        // matches, but ".r00" does not.
        return path.EndsWith(".cbr", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".rar", StringComparison.OrdinalIgnoreCase);
    }
}
