using XView.Render.Backend;

namespace XView.Render.Frames
{
    /// <summary>Decides which placeholder kinds are shown to the reader.</summary>
    public static class PlaceholderVisibility
    {
        /// <summary>
        /// Only error placeholders count as visible. Spinners and skeletons do not.
        /// </summary>
        public static bool IsVisible(PlaceholderKind kind) => kind == PlaceholderKind.Error;
    }
}
