/*
 * Builds a Direct2D filter graph over a bitmap from a configured level and two clamped amounts.
 * The graph has an optional Gaussian soften and a sharpen. Levels other than Sharpen and
 * SoftenSharpen add an unsharp mask that blends the sharpened image with a coarse blur of it. Each
 * effect node is created on first use, stored in a field and only rewired on later calls, so
 * EffectCount never passes four. Release detaches the bitmap after drawing, and Dispose frees all
 * nodes.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using XView.Render.Filters;

namespace XView.Render.Backend.Win2D;

/// <summary>
/// Owns the cached Direct2D soften → sharpen [→ blur → unsharp] chain.
/// Platform effect objects are reused and only their source/amount properties change.
/// </summary>
internal sealed class Win2DFilterChain : IDisposable
{
    private const float SharpenThreshold = 0.04f;
    private const float CoarseRadius = 2.0f;

    private SharpenEffect? _sharpen;
    private GaussianBlurEffect? _soften;
    private GaussianBlurEffect? _blur;
    private ArithmeticCompositeEffect? _unsharp;
    private ImageFilterLevel _level;
    private float _softenAmount;
    private float _sharpenAmount;
    private bool _disposed;

    public ImageFilterLevel Level => _level;

    /// <summary>Direct2D effect nodes created so far; reused on every rebuild and redraw.</summary>
    public int EffectCount { get; private set; }

    public void Configure(ImageFilterLevel level, float softenAmount, float sharpenAmount)
    {
        _level = level;
        // Non-finite amounts become 0 and finite ones are clamped to 0..max, so NaN or infinity
        // never reaches an effect property.
        _softenAmount = float.IsFinite(softenAmount) ? Math.Clamp(softenAmount, 0f, FilterSettings.MaxSoftenAmount) : 0f;
        _sharpenAmount = float.IsFinite(sharpenAmount) ? Math.Clamp(sharpenAmount, 0f, FilterSettings.MaxSharpenAmount) : 0f;
    }

    public ICanvasImage Prepare(CanvasBitmap source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (_disposed || _level == ImageFilterLevel.None)
            return source;

        // The plan decides which of the soften and sharpen passes run; when sharpen is off, the
        // result is the soften output or the bitmap itself.
        var plan = FilterPassPlan.Create(_level, _softenAmount, _sharpenAmount);
        ICanvasImage image = source;
        if (plan.UseSoften)
        {
            var soften = _soften ?? CreateSoften();
            var radius = SoftenRadius.ForAmount(_softenAmount);
            soften.BlurAmount = radius.Pixels;
            soften.Source = source;
            image = soften;
        }

        if (!plan.UseSharpen)
            return image;

        var sharpen = _sharpen ?? CreateSharpen();
        sharpen.Source = image;
        sharpen.Amount = _sharpenAmount;

        // These two levels end at sharpen; any other level adds the unsharp mask on top of the
        // sharpened image.
        if (_level is ImageFilterLevel.Sharpen or ImageFilterLevel.SoftenSharpen)
            return sharpen;

        var blur = _blur ?? CreateBlur();
        blur.Source = sharpen;

        var unsharp = _unsharp ?? CreateUnsharp();
        // With MultiplyAmount and Offset fixed at 0, the composite computes SourceAmount ×
        // sharpened + BlurAmount × blurred per pixel, clamped, with both weights taken from
        // UnsharpBlend.
        unsharp.Source1 = sharpen;
        unsharp.Source2 = blur;
        var blend = UnsharpBlend.ForLineArt(_sharpenAmount);
        unsharp.Source1Amount = blend.SourceAmount;
        unsharp.Source2Amount = blend.BlurAmount;
        return unsharp;
    }

    /// <summary>
    /// Detaches every input so the cached nodes don't keep the bitmap alive; the next Prepare
    /// reattaches them.
    /// </summary>
    public void Release()
    {
        if (_sharpen is not null) _sharpen.Source = null;
        if (_unsharp is not null)
        {
            _unsharp.Source1 = null;
            _unsharp.Source2 = null;
        }
        if (_blur is not null) _blur.Source = null;
        if (_soften is not null) _soften.Source = null;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set first so any later Prepare returns its bitmap unfiltered instead of touching freed
        // effects.
        _disposed = true;
        Release();
        _unsharp?.Dispose();
        _blur?.Dispose();
        _soften?.Dispose();
        _sharpen?.Dispose();
        _unsharp = null;
        _blur = null;
        _soften = null;
        _sharpen = null;
    }

    private SharpenEffect CreateSharpen()
    {
        var sharpen = new SharpenEffect { Threshold = SharpenThreshold };
        _sharpen = sharpen;
        EffectCount++;
        return sharpen;
    }

    private GaussianBlurEffect CreateSoften()
    {
        var soften = new GaussianBlurEffect
        {
            BorderMode = EffectBorderMode.Hard,
            Optimization = EffectOptimization.Speed,
        };
        _soften = soften;
        EffectCount++;
        return soften;
    }

    private GaussianBlurEffect CreateBlur()
    {
        // The blur radius is fixed here at creation, unlike the soften node whose radius is set on
        // every Prepare.
        var blur = new GaussianBlurEffect
        {
            BlurAmount = CoarseRadius,
            BorderMode = EffectBorderMode.Hard,
            Optimization = EffectOptimization.Speed,
        };
        _blur = blur;
        EffectCount++;
        return blur;
    }

    private ArithmeticCompositeEffect CreateUnsharp()
    {
        var unsharp = new ArithmeticCompositeEffect
        {
            ClampOutput = true,
            MultiplyAmount = 0,
            Offset = 0,
        };
        _unsharp = unsharp;
        EffectCount++;
        return unsharp;
    }
}
