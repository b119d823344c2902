namespace XView.Render.Filters
{
    /// <summary>
    /// A single document's answer to the global filter suite. Session state
    /// only, never persisted: opening a different document resets it. A forced
    /// level bypasses the style gate and its soft-gallery threshold; it never
    /// overrides app-owner policy or user dismissal.
    /// </summary>
    public readonly record struct BookFilterOverride(
        FilterOverrideMode Mode,
        ImageFilterLevel Level)
    {
        /// <summary>
        /// Default is the Inherit mode with the default level, so an unset override inherits.
        /// </summary>
        public static BookFilterOverride Inherit => default;
        public static BookFilterOverride Off =>
            new(FilterOverrideMode.ForceOff, ImageFilterLevel.None);

        public static BookFilterOverride Force(ImageFilterLevel level) =>
            new(FilterOverrideMode.ForceLevel, level);

        /// <summary>
        /// Only a forced level bypasses the threshold. ForceOff and Inherit do not.
        /// </summary>
        public bool BypassesThreshold => Mode == FilterOverrideMode.ForceLevel;
    }
}
