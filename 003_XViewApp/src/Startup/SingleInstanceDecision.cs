namespace XView.App.Startup;

/// <summary>게이트의 결과와 사용자 설정으로 이번 실행의 역할을 정한다.</summary>
internal static class SingleInstanceDecision
{
    internal static StartupRole Decide(bool isPrimary, bool servesPreference)
    {
        // The gate holder always runs normally; a later launch hands off only when the user wants
        // one window, otherwise it is an explicit second window.
        if (isPrimary)
        {
            return StartupRole.Primary;
        }

        return servesPreference ? StartupRole.HandOff : StartupRole.Primary;
    }

    /// <summary>
    /// Only a hand-off that reached the running instance ends this launch; a failed send opens
    /// its own window so the request is never lost.
    /// </summary>
    internal static bool OpensOwnWindow(StartupRole role, bool delivered) =>
        role != StartupRole.HandOff || !delivered;
}
