namespace XView.Core.Filing;

/// <summary>보관 진행 상황 — 단계와 처리한 바이트 수.</summary>
public readonly record struct FilingProgress(FilingPhase Phase, long BytesDone, long BytesTotal)
{
    /// <summary>완료 비율. BytesTotal이 없으면 0을 돌려준다.</summary>
    public double Fraction => BytesTotal <= 0 ? 0 : Math.Clamp(BytesDone / (double)BytesTotal, 0, 1);
}

/// <summary>원본 파일을 대상 폴더로 옮기는 요청이다.</summary>
public sealed record FilingRequest
{
    /// <summary>옮길 파일이다.</summary>
    public required string ArchivePath { get; init; }

    /// <summary>열려 있는 책의 경로다 — 요청이 연 적 없는 파일을 가리키는지 본다.</summary>
    public required string OpenBookPath { get; init; }

    /// <summary>대상 폴더다.</summary>
    public required string DestinationFolder { get; init; }

    /// <summary>대상에 같은 이름이 있을 때의 정책이다.</summary>
    public CollisionPolicy Collision { get; init; }

    /// <summary>검증 방식이다.</summary>
    public FilingVerification Verification { get; init; }
}

/// <summary>
/// 보관·되돌림의 결과다.
/// </summary>
public readonly record struct FilingResult(
    FilingOutcome Outcome,
    string SourcePath,
    string? DestinationPath,
    long Bytes,
    bool WasAtomicRename,
    bool BookWasClosed,
    string? Detail)
{
    /// <summary>
    /// Filed is the only success outcome, and every other value means nothing moved.
    /// </summary>
    public bool IsFiled => Outcome == FilingOutcome.Filed;

    /// <summary>보관되지 않았으면 원본이 그대로 있다고 본다.</summary>
    public bool SourceIntact => Outcome != FilingOutcome.Filed;

    /// <summary>
    /// A Filed result always has a destination path and no detail.
    /// </summary>
    public static FilingResult Filed(string source, string destination, long bytes, bool atomicRename, bool bookWasClosed)
        => new(FilingOutcome.Filed, source, destination, bytes, atomicRename, bookWasClosed, null);

    /// <summary>
    /// A failure always reports 0 bytes and no atomic rename, but it can still say the book was
    /// closed.
    /// </summary>
    public static FilingResult Fail(FilingOutcome outcome, string source, string? destination = null, string? detail = null, bool bookWasClosed = false)
        => new(outcome, source, destination, 0, false, bookWasClosed, detail);
}

/// <summary>되돌림의 한 항목 — 보관한 파일을 원래 자리로 돌려보낼 때 쓴다.</summary>
public readonly record struct FilingUndoEntry(string OriginalPath, string FiledPath);
