/*
 * Describes the two fixed local Real-ESRGAN upscale models, each with a model name, user-facing
 * text and the scale factors it produces; All gathers them for lookup by name, and Supports checks
 * a requested scale.
 */
using System;
using XView.App.Settings;

namespace XView.App.Upscale
{
    /// <summary>
    /// Real-ESRGAN 로컬 모델.
    /// </summary>
    internal sealed record LocalUpscaleModel(
        string Name,
        string DisplayName,
        string Description,
        int[] Scales,
        bool IsLightweight)
    {
        internal static LocalUpscaleModel AnimeVideoV3 { get; } = new(
            "realesr-animevideov3",
            "표준",
            "사진·그림·문서 어디에나 쓰는 기본 모델입니다. 가볍고 빨라 내장 그래픽에서도 동작하며 2·3·4배를 모두 냅니다.",
            [2, 3, 4],
            IsLightweight: true);

        internal static LocalUpscaleModel X4Plus { get; } = new(
            "realesrgan-x4plus",
            "정밀 (무거움)",
            "결과 질감을 훨씬 더 살리는 큰 모델입니다. 4배만 내고, 전용 그래픽(외장 GPU)이 필요합니다. 내장 그래픽에서는 그래픽 메모리에 올라가지 않을 수 있습니다.",
            [4],
            IsLightweight: false);

        internal static LocalUpscaleModel[] All { get; } = [AnimeVideoV3, X4Plus];

        /// <summary>
        /// Matches Name ignoring case, so "RealESRGAN-X4Plus" finds X4Plus; an unknown name makes
        /// Array.Find return null.
        /// </summary>
        internal static LocalUpscaleModel Find(string name)
            => Array.Find(All, model => string.Equals(model.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Linear search of Scales; for X4Plus only 4 returns true.
        /// </summary>
        internal bool Supports(int scale)
            => Array.IndexOf(Scales, scale) >= 0;
    }
}
