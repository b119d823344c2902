namespace XView.App.Display;

/// <summary>
/// What happened, as the message says it, for the screen that actually opened. See
/// <see cref="WirelessDisplayRoute"/> for the order the screens are tried in.
/// </summary>
internal static class WirelessDisplayText
{
    internal static string Describe(WirelessDisplaySurface opened, string fullScreenShortcut)
    {
        // A null or empty shortcut leaves out the bracketed key and keeps the rest of the
        // full-screen hint.
        string how = string.IsNullOrEmpty(fullScreenShortcut)
            ? " 전체 화면으로 보면 TV 에 꽉 찹니다."
            : " 전체 화면(" + fullScreenShortcut + ")으로 보면 TV 에 꽉 찹니다.";
        // Any value other than the two surfaces, meaning nothing opened, gets the Win+K advice and
        // no full-screen hint.
        return opened switch
        {
            WirelessDisplaySurface.CastPane =>
                "Windows 캐스트 창을 열었습니다. 목록에서 TV 를 고르면 이 화면이 그대로 복제됩니다."
                + how + " TV 가 안 보이면 TV 의 화면 미러링(Miracast)을 켜 주세요.",
            WirelessDisplaySurface.DisplaySettings =>
                "캐스트 창을 열지 못해 디스플레이 설정을 열었습니다. '여러 디스플레이' 아래의 무선 디스플레이 연결에서 TV 를 고르세요."
                + how,
            _ =>
                "무선 디스플레이(캐스트) 화면을 열지 못했습니다. Win+K 를 직접 눌러 보세요 — 그래도 열리지 않으면 이 PC 가 무선 디스플레이를 지원하지 않는 것일 수 있습니다.",
        };
    }
}
