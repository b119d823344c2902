namespace XView.Render.Frames
{
    /// <summary>
    /// A reader frame that owns at least one page is never blank. The suite
    /// samples a true frame every present; an all-off frame erases.
    /// </summary>
    public static class ErasingFrame
    {
        public static bool Erases(int pageCount, int drawablePages,
            int visiblePlaceholderPages)
            => pageCount > 0 && drawablePages == 0 && visiblePlaceholderPages == 0;
    }
}
