/*
 * Checks that ViewportState derives zoom and pan from page size, view size, display scale, fit
 * mode and rotation, and that OrientationMath.Compose folds a reader's turn and flips into an
 * image orientation. The state tests start from a 1000×2000 page in an 800×500 view.
 */
using XView.Abstractions;
using XView.Render.Viewport;

namespace XView.Render.Tests;

public class ViewportTests
{
    static ViewportState Portrait(float dpiScale = 1f)
    {
        var state = new ViewportState();
        state.SetContentSize(1000f, 2000f);
        state.SetViewport(800f, 500f, dpiScale);
        return state;
    }

    [Fact]
    public void FitModesScaleAndCentreThePage()
    {
        var state = Portrait();
        // Zoom 0.25 is the smaller of 800/1000 and 500/2000, and the 250-wide page is centred at
        // (800 - 250) / 2 = 275.
        Assert.Equal(new ViewportTransform(0.25f, 275f, 0f), state.Transform);

        state.SetFitMode(FitMode.FitWidth);
        Assert.Equal(new ViewportTransform(0.8f, 0f, -550f), state.Transform);

        // Panning stops at the page's bottom edge.
        state.PanBy(0f, -10000f);
        Assert.Equal(500f - 1600f, state.Transform.PanY);
    }

    [Fact]
    public void ZoomAndRotationKeepThePointUnderTheCentre()
    {
        var state = Portrait();
        // Page point (500, 1000) lay under the centre (400, 250), so at zoom 1 the pans are 400 -
        // 500 and 250 - 1000.
        state.ZoomTo(1f, 400f, 250f);
        Assert.Equal(FitMode.Free, state.FitMode);
        Assert.Equal(new ViewportTransform(1f, -100f, -750f), state.Transform);

        state.PanBy(0f, -500f);
        // Page point (500, 1500) is under the centre (400, 250); turned clockwise it lies at (500, 500).
        state.RotateClockwise();
        Assert.Equal((2000f, 1000f), (state.RotatedContentWidth, state.RotatedContentHeight));
        Assert.Equal(new ViewportTransform(1f, -100f, -250f), state.Transform);

        // The rotated 2000×1000 content fits at min(800/2000, 500/1000) = 0.4, which leaves 400 of
        // height and a vertical pan of 50.
        state.ResetZoom();
        Assert.Equal(new ViewportTransform(0.4f, 0f, 50f), state.Transform);
    }

    [Fact]
    public void ActualSizeAndShrinkOnlyHonourTheDisplayScale()
    {
        var state = Portrait(dpiScale: 1.5f);
        state.SetFitMode(FitMode.Original);
        // Actual size divides by the 1.5 display scale, so the page's 1000 units still come out as
        // 1000 device pixels.
        Assert.Equal(1f / 1.5f, state.Transform.Zoom);
        Assert.Equal(1000, state.TargetPixelWidth);

        state.SetContentSize(100f, 100f);
        state.SetShrinkOversizedOnly(true);
        state.SetFitMode(FitMode.FitScreen);
        // Fitting would enlarge the 100×100 page, so shrink-only keeps the actual-size zoom.
        Assert.Equal(1f / 1.5f, state.Transform.Zoom);
    }

    [Theory]
    [InlineData(ImageOrientation.Rotate90, QuarterTurn.Clockwise90, false, false, ImageOrientation.Rotate180)]
    [InlineData(ImageOrientation.Normal, QuarterTurn.None, true, true, ImageOrientation.Rotate180)]
    [InlineData(ImageOrientation.Transpose, QuarterTurn.None, true, false, ImageOrientation.Rotate90)]
    [InlineData(ImageOrientation.Rotate270, QuarterTurn.Clockwise90, false, false, ImageOrientation.Normal)]
    public void ExifAndReaderOrientationCompose(ImageOrientation exif, QuarterTurn turn, bool flipH, bool flipV,
        ImageOrientation expected) =>
        Assert.Equal(expected, OrientationMath.Compose(exif, new UserOrientation(turn, flipH, flipV)));
}
