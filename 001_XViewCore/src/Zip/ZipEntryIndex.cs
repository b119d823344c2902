using XView.Abstractions;

namespace XView.Core.Zip;

/// <summary>파서가 만든 엔트리 목록과 아카이브 수준 메타데이터.</summary>
public sealed class ZipEntryIndex
{
    /// <summary>
    /// Entries come only from a successful parse; a failed parse carries no list at all.
    /// </summary>
    public required IReadOnlyList<ZipEntry> Entries { get; init; }

    public required FilenameEncodingInfo FilenameEncoding { get; init; }

    /// <summary>
    /// Set when the archive uses Zip64 structures.
    /// </summary>
    public required bool IsZip64 { get; init; }

    public required bool IsSpanned { get; init; }

    /// <summary>
    /// EOCD와 중앙 디렉터리 앵커(Zip64 locator/record)의 바이트 이동량.
    /// 앞에 다른 데이터(PE 스텁 등)가 붙은 SFX는 0이 아니다.
    /// 앵커의 절대 오프셋(ZIP64_LOCATOR_OFFSET 48, record 8/24)은 이동량을 더해 해석한다.
    /// 반면 엔트리 로컬 헤더 오프셋은 SFX에서도 아카이브 기준 절대값이다.
    /// </summary>
    public required long EntryOffsetAdjustment { get; init; }

    /// <summary>파싱 시점의 아카이브 길이. 읽기 시 재검증의 기준이다.</summary>
    public required long ArchiveLength { get; init; }

    /// <summary>EOCD가 선언한 중앙 디렉터리 엔트리 수. <see cref="Entries"/>와 다를 수 있다.</summary>
    public required long DeclaredEntryCount { get; init; }

    /// <summary>파일 끝 코멘트 바이트 수(선언값). DOS 배열 총합과 합산해 스텁 탐지 근거로 쓴다.</summary>
    public required int ArchiveCommentLength { get; init; }
}

/// <summary>
/// 파싱 결과. 추측으로 채운 엔트리 목록을 반환하지 않기 위해
/// 성공(<see cref="IsSuccess"/>) 또는 구체적 사유가 담긴 실패(<see cref="Error"/>) 중 정확히 하나다.
/// </summary>
public readonly struct ZipIndexResult
{
    /// <summary>
    /// Exactly one of index and error is non-null; only Ok and Fail call this, and they enforce
    /// that.
    /// </summary>
    private ZipIndexResult(ZipEntryIndex index, string error)
    {
        Index = index;
        Error = error;
    }

    public ZipEntryIndex Index { get; }

    /// <summary>실패일 때만 값이 있다. 손상 위치, 미지원 사유 등 제품이 표시할 수 있는 영어 문자열이다.</summary>
    public string Error { get; }

    /// <summary>
    /// Success is decided only by whether Index is present, so Error is not consulted here.
    /// </summary>
    public bool IsSuccess => Index is not null;

    public static ZipIndexResult Ok(ZipEntryIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        return new ZipIndexResult(index, null!);
    }

    public static ZipIndexResult Fail(string error)
    {
        // An empty message is rejected so that every failure carries a reason the product can
        // show.
        ArgumentException.ThrowIfNullOrEmpty(error);
        return new ZipIndexResult(null!, error);
    }
}
