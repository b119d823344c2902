// Stand-in for Win2D's Microsoft.Graphics.Canvas.Effects (Direct2D effects). The effects hold their
// settings and sources only; nothing renders them off Windows. Members are those the code calls.
using Windows.Graphics.Effects;

namespace Microsoft.Graphics.Canvas.Effects;

public enum EffectBorderMode
{
    Soft = 0,
    Hard = 1,
}

public enum EffectOptimization
{
    Speed = 0,
    Balanced = 1,
    Quality = 2,
}

public sealed class LinearTransferEffect : ICanvasImage
{
    public float RedSlope { get; set; }
    public float GreenSlope { get; set; }
    public float BlueSlope { get; set; }
    public bool ClampOutput { get; set; }
    public bool AlphaDisable { get; set; }
    public IGraphicsEffectSource? Source { get; set; }

    public void Dispose() => Source = null;
}

public sealed class SharpenEffect : ICanvasImage
{
    public float Threshold { get; set; }
    public float Amount { get; set; }
    public IGraphicsEffectSource? Source { get; set; }

    public void Dispose() => Source = null;
}

public sealed class GaussianBlurEffect : ICanvasImage
{
    public float BlurAmount { get; set; }
    public EffectBorderMode BorderMode { get; set; }
    public EffectOptimization Optimization { get; set; }
    public IGraphicsEffectSource? Source { get; set; }

    public void Dispose() => Source = null;
}

public sealed class ArithmeticCompositeEffect : ICanvasImage
{
    public bool ClampOutput { get; set; }
    public float MultiplyAmount { get; set; }
    public float Source1Amount { get; set; }
    public float Source2Amount { get; set; }
    public float Offset { get; set; }
    public IGraphicsEffectSource? Source1 { get; set; }
    public IGraphicsEffectSource? Source2 { get; set; }

    public void Dispose() => (Source1, Source2) = (null, null);
}

public sealed class PixelShaderEffect : ICanvasImage
{
    /// <summary>
    /// Only the null check is made here; Win2D also rejects bytes that are not a compiled shader.
    /// </summary>
    public PixelShaderEffect(byte[] shaderCode) => ArgumentNullException.ThrowIfNull(shaderCode);

    public IGraphicsEffectSource? Source1 { get; set; }
    public IGraphicsEffectSource? Source2 { get; set; }
    public IGraphicsEffectSource? Source3 { get; set; }
    public IGraphicsEffectSource? Source4 { get; set; }
    public IGraphicsEffectSource? Source5 { get; set; }
    public IGraphicsEffectSource? Source6 { get; set; }
    public IGraphicsEffectSource? Source7 { get; set; }
    public IGraphicsEffectSource? Source8 { get; set; }

    public void Dispose()
    {
    }
}
