/*
 * Turns a viewport into a pyramid read plan. TryPlan picks a level for zoom times DPI scale, maps
 * the visible content rectangle into that level's pixels as Required, and then grows it into Read.
 * Growing adds a margin, snaps the edges to a 256-pixel grid, and falls back to a capped region
 * centred on Required when the snapped region breaks the texture or byte limits. TryPlanOverview
 * instead picks one whole level. Satisfies and Covers let callers test whether an existing tile
 * still serves a plan. Byte budgets count four bytes per pixel.
 */
using XView.Abstractions;
using XView.Core.Raster;
using XView.Render.Viewport;

namespace XView.App.Rendering;

/// <summary>Immutable result of translating a viewport into a pyramid read.</summary>
internal readonly record struct RasterRegionPlan(
    int LevelIndex,
    RasterRegion Required,
    RasterRegion Read);

/// <summary>
/// Shared region planning for rasters. It knows no decoder type and keeps every read
/// within the texture and byte budgets.
/// </summary>
internal static class RasterRegionPlanner
{
    /// <summary>
    /// 128 MiB, which is 32 Mi pixels at four bytes each.
    /// </summary>
    public const long MaxReadBytes = 128L * 1024 * 1024;
    public const long MaxOverviewBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Read edges are aligned to multiples of this many level pixels, so small pans tend to produce
    /// the same Read region.
    /// </summary>
    public const int ReadGridSize = 256;
    /// <summary>
    /// Fraction of Required's width and height added to each side before snapping.
    /// </summary>
    private const float MarginFraction = 0.15f;

    public static bool TryPlan(
        RasterPyramid pyramid,
        in ViewportTransform transform,
        float dipWidth,
        float dipHeight,
        float dpiScale,
        int maxTextureDimension,
        long maxReadBytes,
        out RasterRegionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(pyramid);
        // Set first so that every false return leaves plan at default.
        plan = default;
        if (pyramid.IsEmpty || !pyramid.FullSize.IsValid
            || transform.Zoom <= 0f || maxTextureDimension <= 0 || maxReadBytes <= 0)
        {
            return false;
        }

        // A non-positive or non-finite DPI scale falls back to 1, so level choice uses zoom in
        // device pixels.
        float scale = dpiScale > 0f && float.IsFinite(dpiScale) ? dpiScale : 1f;
        int index = RasterLevelChooser.ChooseForScale(pyramid, transform.Zoom * scale);
        if (index == -1
            || !pyramid.TryGet(index, out RasterLevel level))
        {
            return false;
        }

        double fullWidth = pyramid.FullSize.Width;
        double levelWidth = level.Size.Width;
        double levelHeight = level.Size.Height;
        // Maps full-size coordinates to level pixels; for example, full width 8000 and level width
        // 2000 give 0.25.
        double logicalToLevelX = levelWidth / fullWidth;
        double logicalToLevelY = levelHeight / pyramid.FullSize.Height;
        // Fails when the viewport shows no part of the image.
        if (!TryVisible(in transform, dipWidth, dipHeight, pyramid.FullSize,
                out double left, out double top, out double right, out double bottom))
        {
            return false;
        }

        var required = ToRegion(
            left * logicalToLevelX, top * logicalToLevelY,
            right * logicalToLevelX, bottom * logicalToLevelY,
            in level);
        if (!required.IsValid)
        {
            return false;
        }

        var read = Expand(in required, in level, maxTextureDimension, maxReadBytes);
        plan = new RasterRegionPlan(index, required, read);
        return true;
    }

    /// <summary>
    /// Picks the level whole-image decoding should target: the largest one whose dimensions fit both the
    /// texture ceiling and the byte budget (four bytes per pixel). <see langword="false"/> means no
    /// level fits.
    /// </summary>
    public static bool TryPlanOverview(
        RasterPyramid pyramid,
        int maxTextureDimension,
        long maxBytes,
        out RasterRegionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(pyramid);
        plan = default;
        if (pyramid.IsEmpty || !pyramid.FullSize.IsValid || maxTextureDimension <= 0 || maxBytes <= 0)
        {
            return false;
        }

        int chosen = -1;
        long bytes = -1;
        for (int index = 0; index < pyramid.Levels.Count; index++)
        {
            RasterLevel level = pyramid.Levels[index];
            if (level.Size.Width <= 0 || level.Size.Height <= 0
                || level.Size.Width > maxTextureDimension || level.Size.Height > maxTextureDimension)
            {
                continue;
            }

            // Pixel count; the budget test below multiplies it by four bytes.
            long levelBytes = (long)level.Size.Width * level.Size.Height;
            // Only strictly larger levels replace the current choice, so on equal size the earlier
            // index is kept.
            if (levelBytes * 4L > maxBytes || levelBytes <= bytes)
            {
                continue;
            }

            bytes = levelBytes;
            chosen = index;
        }

        if (chosen < 0)
        {
            return false;
        }

        // Required and Read are both the whole chosen level.
        var whole = RasterRegion.Whole(pyramid.Levels[chosen].Size);
        plan = new RasterRegionPlan(chosen, whole, whole);
        return true;
    }

    /// <summary>
    /// A tile satisfies a plan only at the same level and only if it covers Required; it does not
    /// need to cover the margined Read.
    /// </summary>
    public static bool Satisfies(
        int tileLevelIndex,
        in RasterRegion tileRegion,
        in RasterRegionPlan plan) =>
        tileLevelIndex == plan.LevelIndex && Covers(in tileRegion, plan.Required);

    /// <summary>
    /// Edges are inclusive, so every region covers itself.
    /// </summary>
    public static bool Covers(in RasterRegion outer, in RasterRegion inner) =>
        outer.X <= inner.X && outer.Y <= inner.Y
        && outer.X + outer.Width >= inner.X + inner.Width
        && outer.Y + outer.Height >= inner.Y + inner.Height;

    private static bool TryVisible(
        in ViewportTransform transform,
        float dipWidth,
        float dipHeight,
        PageDimensions fullSize,
        out double left,
        out double top,
        out double right,
        out double bottom)
    {
        // The screen origin maps to content and is clamped to the image's top-left corner.
        left = Math.Max(0d, transform.ToContentX(0f));
        top = Math.Max(0d, transform.ToContentY(0f));
        // The far corner uses at least 1 DIP, so a zero-size viewport still spans some content;
        // the result is clamped to the image size.
        right = Math.Min((float)fullSize.Width, transform.ToContentX(MathF.Max(1f, dipWidth)));
        bottom = Math.Min((float)fullSize.Height, transform.ToContentY(MathF.Max(1f, dipHeight)));
        // False when the clipped rectangle is empty, for example when the viewport is scrolled
        // entirely past the image.
        return right > left && bottom > top;
    }

    private static RasterRegion ToRegion(
        double left,
        double top,
        double right,
        double bottom,
        in RasterLevel level)
    {
        // Floor and ceiling widen the region to whole pixels. For example, left 10.4 and right
        // 20.2 give x 10 and width 11. Width and height are at least 1.
        int x = Clamp(Math.Floor(left), 0, level.Size.Width - 1);
        int y = Clamp(Math.Floor(top), 0, level.Size.Height - 1);
        int w = Clamp(Math.Ceiling(right), x + 1, level.Size.Width);
        int h = Clamp(Math.Ceiling(bottom), y + 1, level.Size.Height);
        return new RasterRegion(x, y, w - x, h - y);
    }

    private static RasterRegion Expand(
        in RasterRegion required,
        in RasterLevel level,
        int maxTextureDimension,
        long maxReadBytes)
    {
        // The snapped region is preferred; Fit is used only when snapping breaks a limit.
        var margined = WithMargin(in required, in level);
        return TrySnap(in margined, in level, maxTextureDimension, maxReadBytes, out var snapped)
            ? snapped
            : Fit(in required, in margined, in level, maxTextureDimension, maxReadBytes);
    }

    private static RasterRegion WithMargin(in RasterRegion required, in RasterLevel level)
    {
        // For example, a required width of 1000 gives a margin of 150 per side, clipped at the
        // level edges.
        int dx = (int)(required.Width * MarginFraction);
        int dy = (int)(required.Height * MarginFraction);
        int left = Math.Max(0, required.X - dx);
        int top = Math.Max(0, required.Y - dy);
        int right = Math.Min(
            level.Size.Width, required.X + required.Width + dx);
        int bottom = Math.Min(level.Size.Height, required.Y + required.Height + dy);
        return new RasterRegion(left, top, right - left, bottom - top);
    }

    private static bool TrySnap(
        in RasterRegion margined,
        in RasterLevel level,
        int maxTextureDimension,
        long maxReadBytes,
        out RasterRegion snapped)
    {
        snapped = default;
        // Rounds down to the grid, so X 300 becomes 256. SnapUp rounds the far edge up, so 700
        // becomes 768, capped at the level size.
        int left = margined.X - margined.X % ReadGridSize;
        int top = margined.Y - margined.Y % ReadGridSize;
        int right = SnapUp(
            margined.X + margined.Width, level.Size.Width);
        int bottom = SnapUp(
            margined.Y + margined.Height, level.Size.Height);
        int width = right - left;
        int height = bottom - top;
        if (width <= 0 || height <= 0)
        {
            return false;
        }
        // A snapped region over the texture ceiling or the byte budget fails, and Expand then uses
        // Fit.
        if (width > maxTextureDimension || height > maxTextureDimension)
        {
            return false;
        }
        if ((long)width * height * 4L > maxReadBytes)
        {
            return false;
        }
        snapped = new RasterRegion(left, top, width, height);
        return true;
    }

    /// <summary>
    /// Computed in long so that adding ReadGridSize - 1 cannot overflow int.
    /// </summary>
    private static int SnapUp(int end, int limit) =>
        (int)Math.Min(((long)end + ReadGridSize - 1) / ReadGridSize * ReadGridSize, limit);

    private static RasterRegion Fit(
        in RasterRegion required,
        in RasterRegion margined,
        in RasterLevel level,
        int maxTextureDimension,
        long maxReadBytes)
    {
        // Caps each side at the texture ceiling. If the byte total is still too large, both sides
        // scale by sqrt(budget / bytes). For example, 8192×8192 with 128 MiB scales by about 0.707
        // to 5792×5792, which is about 134.19 million bytes and within budget.
        int width = Math.Min(margined.Width, maxTextureDimension);
        int height = Math.Min(margined.Height, maxTextureDimension);
        if ((long)width * height * 4L > maxReadBytes)
        {
            double scale = Math.Sqrt(maxReadBytes / (double)((long)width * height * 4L));
            // Preserve the visible aspect inside a budget smaller than the margined request.
            width = Math.Max(1, (int)(width * scale));
            height = Math.Max(1, (int)(height * scale));
        }

        // Centres the result on Required rather than on the margined region, then keeps it inside
        // the level.
        int x = Clamp(required.X + ((required.Width - width) / 2.0), 0,
            level.Size.Width - width);
        int y = Clamp(required.Y + ((required.Height - height) / 2.0), 0,
            level.Size.Height - height);
        return new RasterRegion(x, y, width, height);
    }

    /// <summary>
    /// In-range values are truncated toward zero by the int cast.
    /// </summary>
    private static int Clamp(double value, int min, int max) =>
        value < min ? min : value > max ? max : (int)value;
}
