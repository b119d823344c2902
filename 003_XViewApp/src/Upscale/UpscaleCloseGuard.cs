/*
 * Decides whether closing the window needs confirmation, which happens when background jobs remain
 * or a modal run is going, and builds the warning text from those same two facts.
 */
namespace XView.App.Upscale;

/// <summary>
/// 업스케일이 도는 중에 창을 닫으려 할 때 물어볼지와 그 문구.
/// </summary>
internal static class UpscaleCloseGuard
{
    internal static bool ShouldAsk(int backgroundJobs, bool modalRunning) => backgroundJobs > 0 || modalRunning;

    internal static string Describe(int backgroundJobs, bool modalRunning)
    {
        var running = (backgroundJobs > 0, modalRunning) switch
        {
            (true, true) => $"지금 AI 업스케일이 진행 중이고, 백그라운드 작업 {backgroundJobs}개가 남아 있습니다.",
            (true, false) => $"백그라운드 AI 업스케일 작업 {backgroundJobs}개가 남아 있습니다.",
            _ => "지금 AI 업스케일이 진행 중입니다.",
        };
        return running + " 창을 닫으면 작업이 멈추고 끝나지 않은 결과는 저장되지 않습니다. 원본 파일은 그대로입니다.";
    }
}
