namespace XView.App.Upscale;

/// <summary>
/// Converts what the engine printed and how it ended into one outcome that is always
/// handed over as fact — the same shape the remote path uses, so the viewer has a
/// single branch and the settings card can dim the failing model without parsing text.
///
/// This is split out because the distinction matters: a model that will not fit the
/// device is a different situation from "no device at all", and the fix is different.
/// Which one it is, is read from the engine's own output rather than from the absence
/// of a crash.
/// </summary>
internal static class LocalEngineFailure
{
    private const string OutOfDeviceMemory = "vkAllocateMemory failed";
    private const string NoDevice = "invalid gpu device";

    /// <summary>
    /// <paramref name="diagnostics"/> is the engine's own output for this refusal; it is
    /// matched against known notices and otherwise appended, trimmed, to the message.
    /// </summary>
    internal static UpscaleResult Describe(string modelName, string diagnostics, int exitCode)
    {
        // Null diagnostics become empty, so the Contains checks cannot throw and Trim yields
        // nothing; TrimEnd then drops the trailing space left after the sentence.
        var detail = diagnostics ?? string.Empty;

        // The memory notice is tested before the device notices, so output carrying both is
        // reported as a refused model, the only error the tile ladder retries.
        if (detail.Contains(OutOfDeviceMemory, StringComparison.OrdinalIgnoreCase))
        {
            return UpscaleResult.Failure(
                UpscaleError.ModelRejectedByGpu,
                $"'{modelName}' 모델을 그래픽 메모리에 올리지 못했습니다. " +
                "그래픽 성능 문제가 아닙니다 — 내장 그래픽에서 CPU 가 직접 볼 수 있는 " +
                "그래픽 메모리 창이 256MB 로 좁을 때 층이 많은 모델이 들어가지 못합니다. " +
                "BIOS 에서 Resizable BAR(또는 Smart Access Memory)와 Above 4G Decoding 을 " +
                "켜면 해결되는 경우가 많습니다. 지금 바로 쓰시려면 더 가벼운 모델을 고르십시오.");
        }

        if (detail.Contains(NoDevice, StringComparison.OrdinalIgnoreCase) ||
            detail.Contains("no vulkan device", StringComparison.OrdinalIgnoreCase))
        {
            return UpscaleResult.Failure(
                UpscaleError.GpuUnavailable,
                "이 PC 에서 Vulkan 을 지원하는 그래픽 장치를 찾지 못했습니다. 서버 업스케일을 쓰십시오.");
        }

        if (exitCode != 0)
        {
            return UpscaleResult.Failure(
                UpscaleError.EngineFailed,
                $"업스케일 엔진이 코드 {exitCode} 로 끝났습니다. {Trim(detail)}".TrimEnd());
        }

        // Reached only with exit code zero and no known notice: the process ended normally but
        // still counts as a failure.
        return UpscaleResult.Failure(
            UpscaleError.EngineFailed,
            $"업스케일 엔진이 결과 파일을 만들지 못했습니다. {Trim(detail)}".TrimEnd());
    }

    private static string Trim(string text)
    {
        // Line breaks become spaces so the message stays one line. For example, 450 characters of
        // output are cut to their first 300.
        var oneLine = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return oneLine.Length <= 300 ? oneLine : oneLine[..300];
    }
}
