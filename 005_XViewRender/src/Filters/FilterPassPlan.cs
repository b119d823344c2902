namespace XView.Render.Filters
{
    /// <summary>
    /// The guarded, bit-exact subset of the effect priorities that can differ
    /// from image-free on a typical comic page.
    /// </summary>
    internal readonly record struct FilterPassPlan(bool UseSoften, bool UseSharpen)
    {
        public static FilterPassPlan Create(ImageFilterLevel level, float softenAmount,
            float sharpenAmount) => new(
                UseSoften: softenAmount > 0 &&
                    level is ImageFilterLevel.Soften or ImageFilterLevel.SoftenSharpen,
                UseSharpen: sharpenAmount > 0 &&
                    level is ImageFilterLevel.Sharpen or ImageFilterLevel.LineArt or
                        ImageFilterLevel.SoftenSharpen);
    }
}
