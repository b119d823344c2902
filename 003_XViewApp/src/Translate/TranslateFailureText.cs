namespace XView.App.Translate;

/// <summary>번역이 실패한 까닭을 읽는 사람에게 보일 문장으로.</summary>
internal static class TranslateFailureText
{
    /// <summary>The server's or the system's own detail, when there is one, follows the sentence.</summary>
    internal static string Describe(TranslateError error, string? detail)
    {
        var text = error switch
        {
            TranslateError.None => "번역을 마쳤습니다.",
            TranslateError.InvalidConfiguration => "AI 번역 설정이 올바르지 않습니다. 도구 › 설정 › AI 번역을 확인하세요.",
            TranslateError.SourceUnavailable => "원본 파일을 읽지 못했습니다.",
            TranslateError.Unauthorized => "AI 번역 API 키가 맞지 않습니다. 도구 › 설정 › AI 번역에서 키를 확인하세요.",
            TranslateError.Forbidden => "이 API 키로는 AI 번역을 쓸 수 없습니다.",
            TranslateError.Rejected => "번역 서버가 이 파일을 받지 않았습니다.",
            TranslateError.TooLarge => "파일이 너무 커서 번역 서버가 받지 않았습니다.",
            TranslateError.NotFound => "번역 서버 주소가 맞지 않거나 작업을 찾지 못했습니다.",
            TranslateError.ServerError => "번역 서버에 오류가 났습니다. 잠시 뒤 다시 해 보세요.",
            TranslateError.Unreachable => "번역 서버에 연결하지 못했습니다. 주소와 네트워크를 확인하세요.",
            TranslateError.TimedOut => "번역 서버가 제때 답하지 않았습니다.",
            TranslateError.JobFailed => "번역 서버에서 작업이 실패했습니다.",
            TranslateError.Canceled => "번역을 취소했습니다.",
            TranslateError.InvalidResponse => "번역 서버의 응답을 읽지 못했습니다.",
            TranslateError.WriteFailure => "번역 결과를 저장하지 못했습니다.",
            _ => "번역하지 못했습니다.",
        };
        return string.IsNullOrWhiteSpace(detail) ? text : text + " (" + detail.Trim() + ")";
    }
}
