namespace XView.App.Chrome;

public static class CaptionInset
{
    // 물리 픽셀을 래스터화 배율로 나눠 유효 픽셀로 바꾼다. 0 이하의 픽셀은 0으로, 유한한 양수가
    // 아닌 배율은 1로 본다.
    public static double ToEffectivePixels(int physicalPixels, double rasterizationScale)
    {
        // Zero or negative input short-circuits so the scale is never consulted.
        if (physicalPixels <= 0)
            return 0;

        // A zero, negative, NaN or infinite scale would give a nonsense result, so it is treated
        // as 1. For example, 60 physical pixels at scale 1.5 gives 40 effective pixels.
        var scale = double.IsFinite(rasterizationScale) && rasterizationScale > 0
            ? rasterizationScale
            : 1d;
        return physicalPixels / scale;
    }
}
