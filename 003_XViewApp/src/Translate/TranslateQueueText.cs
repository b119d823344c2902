/*
 * Builds the status lines shown for a translation job. It gives a label for the save mode, a
 * progress line from a parsed job status, and a completion line from a placement result.
 */
using System.IO;

namespace XView.App.Translate;

internal static class TranslateQueueText
{
    internal static string Label(TranslateSaveMode mode)
    {
        return mode == TranslateSaveMode.Overwrite
            ? "AI 번역 · 덮어쓰기"
            : "AI 번역 · 새 파일";
    }

    internal static string Describe(TranslateJobStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Known states come first. Only Unknown consults RawStatus, where "uploading" and
        // "downloading" must match exactly in case, and an empty status means no reply has arrived
        // yet.
        return status.State switch
        {
            TranslateJobState.Queued => "서버 대기열에서 기다리는 중…",
            TranslateJobState.Running when status.Total > 0 => $"번역 중 · {status.Done}/{status.Total}쪽",
            TranslateJobState.Running => "번역 중…",
            TranslateJobState.Done => "결과를 받는 중…",
            TranslateJobState.Error => "서버에서 실패했습니다",
            TranslateJobState.Cancelled => "서버에서 취소됐습니다",
            _ => status.RawStatus switch
            {
                "uploading" => "서버로 보내는 중…",
                "downloading" => "결과를 받는 중…",
                "" => "서버 응답을 기다리는 중…",
                _ => "서버 상태: " + status.RawStatus,
            },
        };
    }

    internal static string DescribeDone(TranslatePlacementResult placed)
    {
        ArgumentNullException.ThrowIfNull(placed);

        var name = Path.GetFileName(placed.FinalPath ?? string.Empty);
        if (placed.Overwrote)
        {
            return "번역 완료 · " + name + " 를 덮어썼습니다 (원본은 휴지통에 있습니다)";
        }
        // Without a note the line says the original is untouched. With one, the note text follows
        // after a dash.
        return string.IsNullOrEmpty(placed.Note)
            ? "번역 완료 · " + name + " 로 저장했습니다 (원본은 그대로입니다)"
            : "번역 완료 · " + name + " 로 저장했습니다 — " + placed.Note;
    }
}
