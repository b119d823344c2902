namespace XView.Core.Filing;

/// <summary>
/// '이 책을 어떻게 지울지'의 순수 결정이다. OS 가 닿지 않는다.
/// </summary>
public static class BookDeletePolicy
{
    /// <summary>
    /// 휴지통으로 보내는 모드이거나, 휴지통에 못 넣는 볼륨이면 확인창을 띄운다. 영구 삭제 모드는
    /// 이미 다른 명령(ConfirmPermanentDelete)의 몫이라 여기서 또 묻지 않는다 — 한 창에서 끝난다.
    /// </summary>
    public static bool NeedsConfirmation(BookDeleteMode mode, bool canRecycle = true) =>
        !canRecycle || mode is BookDeleteMode.RecycleAfterConfirm;

    /// <summary>
    /// 확인이 필요한데 받지 못했으면 아무것도 하지 않는다. 영구 삭제 모드이거나 휴지통에 못 넣는
    /// 볼륨이면 영구 삭제, 아니면 휴지통을 쓴다.
    /// </summary>
    public static BookDeleteAction Resolve(
        BookDeleteMode mode, bool confirmed, bool canRecycle = true) =>
        NeedsConfirmation(mode, canRecycle) && !confirmed
            ? BookDeleteAction.None
            : mode == BookDeleteMode.DeletePermanently
                ? BookDeleteAction.Permanent
                : !canRecycle
                    ? BookDeleteAction.Permanent
                    : BookDeleteAction.Recycle;
}

/// <summary>한 권을 지운 결과. 실패를 예외로 던지지 않고 값으로 내린다.</summary>
public readonly record struct BookDeleteResult(
    BookDeleteError Error,
    string Path,
    bool WasRecycled,
    bool BookWasClosed,
    string? Detail,
    RecycleCheck Recycle = default)
{
    /// <summary>
    /// Refused results carry WouldBePermanent, so they never count as deleted even though nothing
    /// failed.
    /// </summary>
    public bool IsDeleted => Error == BookDeleteError.None;

    public static BookDeleteResult Deleted(string path, bool wasRecycled) =>
        new(BookDeleteError.None, path, wasRecycled, BookWasClosed: true, Detail: null);

    /// <summary>한계를 넘어 휴지통으로 보낼 수 없다 — 무엇도 지우지 않았다.</summary>
    public static BookDeleteResult Refused(RecycleCheck check, string path) =>
        new(BookDeleteError.WouldBePermanent, path, false, BookWasClosed: true, Detail: null, check);

    public static BookDeleteResult Fail(
        BookDeleteError error, string path, string? detail = null, bool bookWasClosed = false) =>
        new(error, path, false, bookWasClosed, detail);
}
