using XView.Native;

namespace XView.App.Startup;

/// <summary>
/// 받는 쪽의 전경 가져오기. 보낸 실행이 <see cref="ForegroundWindow.Allow"/> 로 권한을 넘겨 두었으므로
/// 창을 다른 창들 위로 올릴 수 있다.
/// </summary>
internal static class ForegroundHandoff
{
    internal static void Claim(nint window)
    {
        // Windows may still refuse (the user moved on meanwhile); then the taskbar flashes instead.
        ForegroundWindow.Set(window);
    }
}
