using XView.Render.Filters;

namespace XView.Render.Tests;

public class FilterTests
{
    [Fact]
    public void TheGlobalFilterSkipsSourcesAboveItsMegapixelLimit()
    {
        // The default limit is 2 MP: a 1 MP page is sharpened, a 12 MP scan is drawn as it is.
        var policy = new FilterPolicy { Settings = FilterSettings.Of(ImageFilterLevel.Sharpen) };
        Assert.Equal(ImageFilterLevel.Sharpen, policy.Decide(1000, 1000, texturePixelWidth: 1000, tileCount: 1));
        Assert.Equal(ImageFilterLevel.None, policy.Decide(4000, 3000, texturePixelWidth: 4000, tileCount: 1));
    }
}
