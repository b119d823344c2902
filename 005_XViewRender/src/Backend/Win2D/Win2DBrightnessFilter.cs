/*
 * Scales an image's red, green and blue channels by a configured factor through one lazily created
 * LinearTransferEffect that is reused across draws. Configure stores the factor, Prepare points
 * the effect at the image and returns it, Release detaches the input between draws, and Dispose
 * frees the effect.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;

namespace XView.Render.Backend.Win2D;

/// <summary>Cached Direct2D luminance transfer.</summary>
internal sealed class Win2DBrightnessFilter : IDisposable
{
    private float _factor = 1f;
    private LinearTransferEffect? _transfer;
    private bool _disposed;

    /// <summary>Number of LinearTransferEffect instances created; at most one.</summary>
    public int EffectCount { get; private set; }

    public void Configure(PageBrightness brightness) => _factor = brightness.Factor;

    public ICanvasImage Prepare(ICanvasImage source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A factor of exactly 1, or a disposed filter, returns the input untouched and creates no
        // effect.
        if (_disposed || _factor == 1f)
            return source;

        var transfer = _transfer ?? Create();
        transfer.RedSlope = _factor;
        transfer.GreenSlope = _factor;
        transfer.BlueSlope = _factor;
        transfer.Source = source;
        return transfer;
    }

    public void Release()
    {
        if (_transfer is not null)
            _transfer.Source = null;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Release();
        _transfer?.Dispose();
        _transfer = null;
    }

    private LinearTransferEffect Create()
    {
        // Clamping keeps scaled channels within range, and alpha is left unscaled.
        var transfer = new LinearTransferEffect
        {
            ClampOutput = true,
            AlphaDisable = true,
        };
        _transfer = transfer;
        EffectCount++;
        return transfer;
    }
}
