namespace XView.App.Translate;

internal static class TranslateSaveModeChange
{
    /// <summary>
    /// 덮어쓰기로 바꿀 때 보이는 확인 문구 — 원본을 휴지통으로 보내 <i>되살릴 수 있음</i>과
    /// 보내지 못하면 <i>새 파일로 저장함</i>을 함께 말한다.
    /// </summary>
    internal const string ConfirmBody =
        "AI 번역이 끝나면 원본 파일을 휴지통으로 보내고, 번역된 결과를 원본 이름으로 저장합니다. "
        + "원본은 휴지통에서 되살릴 수 있습니다. 휴지통에 넣을 수 없는 파일은 덮어쓰지 않고 '_translated' 새 파일로 저장합니다.";

    internal static bool NeedsConfirmation(TranslateSaveMode before, TranslateSaveMode after)
    {
        // Confirmation is asked only when entering Overwrite. Staying in it or leaving it asks
        // nothing.
        return before != TranslateSaveMode.Overwrite && after == TranslateSaveMode.Overwrite;
    }
}
