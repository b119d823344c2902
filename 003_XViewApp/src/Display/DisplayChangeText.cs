namespace XView.App.Display;

/// <summary>
/// A display orientation change failure code to wording.
/// </summary>
internal static class DisplayChangeText
{
    /// <summary>
    /// The sentence shown when the change did not go through. A code this does not know
    /// falls back to the bare number.
    /// </summary>
    internal static string Describe(int code) => code switch
    {
        1000 => "이 창이 어느 모니터에 있는지 알아내지 못했습니다.",
        1001 => "이 모니터의 지금 화면 설정을 읽지 못했습니다.",
        1 => "화면 방향은 바뀌었지만 적용하려면 Windows 를 다시 시작해야 합니다.",
        -1 => "그래픽 드라이버가 이 요청을 처리하지 못했습니다.",
        -2 => "이 모니터는 그 방향을 지원하지 않습니다. 회전을 지원하지 않는 화면일 수 있습니다.",
        -3 => "설정에 기록하지 못했습니다.",
        -4 => "잘못된 요청이라 화면을 바꾸지 않았습니다.",
        -5 => "잘못된 값이라 화면을 바꾸지 않았습니다.",
        -6 => "이 모니터는 다중 화면 구성이라 방향을 바꿀 수 없습니다.",
        _ => "화면 방향을 바꾸지 못했습니다(코드 " + code + ")."
    };
}
