/*
 * Implements the render backend on Win2D with one CanvasDevice and one swap chain sized in DIPs at
 * a DPI, a reused tile uploader, and filter and brightness effects created on first need. A frame
 * is BeginFrame opening a drawing session, Draw and DrawPlaceholder calls into it, then EndFrame,
 * which releases effect inputs, closes the session and presents. Any call that throws with an
 * HRESULT the device classifies as device loss goes through MarkLost, which sets a flag under a
 * lock and raises DeviceLost once. Uploads and BeginFrame then do nothing until TryRecoverDevice
 * swaps in a new device and swap chain and raises SwapChainChanged.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using XView.Abstractions;
using XView.Render.Filters;

namespace XView.Render.Backend.Win2D;

public sealed class Win2DRenderBackend : IRenderBackend, IDisposable
{
    /// <summary>
    /// Each frame clears to the placeholder painter's waiting color, so areas with nothing drawn
    /// look like the waiting placeholder.
    /// </summary>
    private static readonly Windows.UI.Color Background = Win2DPlaceholderPainter.Waiting;

    private readonly Win2DTileUploader _uploader = new();
    /// <summary>
    /// Guards only _deviceLost, which OnDeviceLost may set from the device's event while render
    /// calls read it.
    /// </summary>
    private readonly Lock _gate = new();
    private CanvasDevice _device;
    private CanvasSwapChain _swapChain;
    /// <summary>
    /// Non-null only between BeginFrame and EndFrame; Draw and DrawPlaceholder do nothing while it
    /// is null.
    /// </summary>
    private CanvasDrawingSession _session;
    private Win2DFilterChain _filters;
    private Win2DBrightnessFilter _brightness;
    private float _dipWidth;
    private float _dipHeight;
    private float _dpi;
    private bool _deviceLost;
    private bool _disposed;

    public Win2DRenderBackend(float dipWidth, float dipHeight, float dpi)
    {
        // Sizes at or below 1, NaN or infinite become 1, and a non-positive or non-finite DPI
        // becomes 96, so the swap chain is never built with an unusable size.
        _dipWidth = Sanitize(dipWidth);
        _dipHeight = Sanitize(dipHeight);
        _dpi = dpi > 0f && float.IsFinite(dpi) ? dpi : 96f;

        _device = new CanvasDevice();
        _device.DeviceLost += OnDeviceLost;
        _swapChain = new CanvasSwapChain(_device, _dipWidth, _dipHeight, _dpi);
    }

    public event EventHandler DeviceLost;

    /// <summary>새 스왑체인으로 회복했다는 신호. 구독자는 자신이 쥔 이전 체인 참조를 갱신한다.</summary>
    public event EventHandler SwapChainChanged;

    public bool IsDeviceLost
    {
        get { using (_gate.EnterScope()) { return _deviceLost; } }
    }

    /// <summary>
    /// Read from the current device, so the limit can change after a recovery.
    /// </summary>
    public int MaxTextureDimension => _device.MaximumBitmapSizeInPixels;
    public CanvasSwapChain SwapChain => _swapChain;
    public long StagingBytes => _uploader.StagingBytes;
    public int RecoveryCount { get; private set; }
    /// <summary>
    /// Holds the exception from the latest failed recovery; a later successful recovery does not
    /// clear it.
    /// </summary>
    public Exception LastRecoveryFailure { get; private set; }

    public FilterPolicy Filter { get; set; }

    public int FilterEffectCount => _filters?.EffectCount ?? 0;

    public int BrightnessEffectCount => _brightness?.EffectCount ?? 0;

    /// <summary>
    /// Returns false only when the sanitized size and DPI equal the stored ones. Otherwise the new
    /// values are stored and true is returned, even when the buffers were not resized because the
    /// device is lost, so TryRecoverDevice builds the new swap chain at that size. Example:
    /// Resize(0, 800, -1) on a backend holding 1, 800, 96 sanitizes to the same values and returns
    /// false.
    /// </summary>
    public bool Resize(float dipWidth, float dipHeight, float dpi)
    {
        var width = Sanitize(dipWidth);
        var height = Sanitize(dipHeight);
        float nextDpi = dpi > 0f && float.IsFinite(dpi) ? dpi : 96f;

        if (width == _dipWidth && height == _dipHeight && nextDpi == _dpi)
        {
            return false;
        }

        _dipWidth = width;
        _dipHeight = height;
        _dpi = nextDpi;

        // While lost the old swap chain is left alone; recovery uses the stored size.
        if (IsDeviceLost)
        {
            return true;
        }

        try
        {
            _swapChain.ResizeBuffers(width, height, nextDpi);
            return true;
        }
        catch (Exception ex) when (_device.IsDeviceLost(ex.HResult))
        {
            MarkLost();
            return true;
        }
    }

    /// <summary>
    /// Returns null instead of throwing when disposed, lost, given a format other than Bgra32Premul
    /// or no tiles, and also on argument or out-of-memory failures inside the uploader, so null
    /// means the image cannot be uploaded now.
    /// </summary>
    public ITexture Upload(in PixelLease lease, ReadOnlySpan<TileRect> tiles)
    {
        if (_disposed || IsDeviceLost || lease.Format != PixelFormat.Bgra32Premul || tiles.IsEmpty)
        {
            return null;
        }

        try
        {
            return _uploader.Upload(_device, lease, tiles);
        }
        catch (Exception ex) when (_device.IsDeviceLost(ex.HResult))
        {
            MarkLost();
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (OutOfMemoryException)
        {
            return null;
        }
    }

    public ITexture Upload(ReadOnlySpan<byte> pixels, int stride, int pixelWidth, int pixelHeight, bool isOpaque)
    {
        // Each side must be 1..MaxTextureDimension, each row at least 4 bytes per pixel, and the
        // span must cover stride × height counted in long. Example: width 100 needs stride ≥ 400;
        // stride 400 with height 50 needs at least 20000 bytes.
        if (_disposed || IsDeviceLost
            || pixelWidth <= 0 || pixelHeight <= 0
            || pixelWidth > MaxTextureDimension || pixelHeight > MaxTextureDimension
            || stride < pixelWidth * 4 || pixels.Length < (long)stride * pixelHeight)
        {
            return null;
        }

        try
        {
            return _uploader.UploadSingle(_device, pixels, stride, pixelWidth, pixelHeight, isOpaque);
        }
        catch (Exception ex) when (_device.IsDeviceLost(ex.HResult))
        {
            MarkLost();
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (OutOfMemoryException)
        {
            return null;
        }
    }

    public void BeginFrame()
    {
        // A second BeginFrame without EndFrame keeps the open session; when lost no session opens,
        // so the frame's draws become no-ops.
        if (_disposed || IsDeviceLost || _session is not null)
        {
            return;
        }

        try
        {
            _session = _swapChain.CreateDrawingSession(Background);
        }
        catch (Exception ex) when (_device.IsDeviceLost(ex.HResult))
        {
            MarkLost();
        }
    }

    public void Draw(ITexture texture, in RectF destination, in NormalizedRect source, in DrawOptions options)
    {
        ArgumentNullException.ThrowIfNull(texture);

        // A null texture throws, but a texture not made by this backend is skipped silently.
        if (_session is null || texture is not Win2DTexture typed)
        {
            return;
        }

        try
        {
            Win2DTileDrawer.Draw(_session, typed, destination, source, options, ResolveFilter(typed), ResolveBrightness(options.Brightness));
        }
        catch (Exception ex) when (_device.IsDeviceLost(ex.HResult))
        {
            MarkLost();
        }
    }

    /// <summary>
    /// The policy picks a level from the source size, uploaded width and tile count; disabled or
    /// None yields null so tiles draw unfiltered. One chain is shared by every draw and
    /// reconfigured on each call.
    /// </summary>
    private Win2DFilterChain ResolveFilter(Win2DTexture texture)
    {
        var policy = Filter;
        if (policy is null || !policy.IsEnabled)
        {
            return null;
        }

        ImageFilterLevel level = policy.Decide(texture.SourceSize.Width, texture.SourceSize.Height, texture.PixelWidth, texture.TileCount);
        if (level == ImageFilterLevel.None)
        {
            return null;
        }

        var chain = _filters ??= new Win2DFilterChain();
        chain.Configure(level, policy.Settings.ClampedSoftenAmount, policy.Settings.ClampedSharpenAmount);
        return chain;
    }

    /// <summary>
    /// 중립이면 null.
    /// </summary>
    private Win2DBrightnessFilter ResolveBrightness(PageBrightness brightness)
    {
        if (brightness.IsNeutral)
        {
            return null;
        }

        // One brightness filter is reused for every draw and reconfigured each time.
        var filter = _brightness ??= new Win2DBrightnessFilter();
        filter.Configure(brightness);
        return filter;
    }

    public void DrawPlaceholder(in RectF destination, PlaceholderKind kind)
    {
        if (_session is null)
        {
            return;
        }

        try
        {
            Win2DPlaceholderPainter.Paint(_session, destination, kind);
        }
        catch (Exception ex) when (_device.IsDeviceLost(ex.HResult))
        {
            MarkLost();
        }
    }

    public void EndFrame()
    {
        var session = _session;
        // The field is cleared before anything can throw, so a failed present never leaves a stale
        // session for the next frame.
        _session = null;

        if (session is null)
        {
            return;
        }

        _filters?.Release();
        _brightness?.Release();

        try
        {
            // The drawing session is disposed before Present, since Win2D requires the session on
            // a swap chain to be closed before presenting it.
            session.Dispose();
            _swapChain.Present();
        }
        catch (Exception ex) when (_device.IsDeviceLost(ex.HResult))
        {
            MarkLost();
        }
    }

    /// <summary>
    /// Returns true without work when the device is not lost and false once disposed. The session
    /// and effects are dropped because they belong to the old device, and the lost device is
    /// unsubscribed before the new device and swap chain are built. The old objects are disposed
    /// only after both new ones exist, so a failure leaves them in place.
    /// </summary>
    public bool TryRecoverDevice()
    {
        if (_disposed || !IsDeviceLost)
        {
            return !_disposed;
        }

        _session?.Dispose();
        _session = null;
        _filters?.Dispose();
        _filters = null;
        _brightness?.Dispose();
        _brightness = null;

        var lost = _device;
        lost.DeviceLost -= OnDeviceLost;

        try
        {
            var freshDevice = new CanvasDevice();
            var freshSwapChain = new CanvasSwapChain(freshDevice, _dipWidth, _dipHeight, _dpi);

            _swapChain.Dispose();
            lost.Dispose();

            freshDevice.DeviceLost += OnDeviceLost;
            _device = freshDevice;
            _swapChain = freshSwapChain;

            using (_gate.EnterScope())
            {
                _deviceLost = false;
            }

            RecoveryCount++;
            // Raised after the fields are updated, so subscribers reading SwapChain get the new
            // chain.
            SwapChainChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            lost.DeviceLost += OnDeviceLost;
            LastRecoveryFailure = ex;
            return false;
        }
    }

    /// <summary>
    /// Repeat calls return at once; the session and effects are disposed before the swap chain and
    /// device they depend on.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        _session?.Dispose();
        _session = null;
        _filters?.Dispose();
        _filters = null;
        _brightness?.Dispose();
        _brightness = null;

        _device.DeviceLost -= OnDeviceLost;
        _swapChain.Dispose();
        _device.Dispose();
    }

    /// <summary>
    /// Example: 0.5 or NaN become 1, while 1024 stays 1024.
    /// </summary>
    private static float Sanitize(float value)
    {
        return value > 1f && float.IsFinite(value) ? value : 1f;
    }

    private void OnDeviceLost(CanvasDevice sender, object args)
    {
        MarkLost();
    }

    /// <summary>
    /// The flag is set under the lock but the event is raised outside it, and only on the change
    /// from not lost to lost, so reports of one loss from several calls raise DeviceLost once.
    /// </summary>
    private void MarkLost()
    {
        bool first;
        using (_gate.EnterScope())
        {
            first = !_deviceLost;
            _deviceLost = true;
        }

        if (first)
        {
            DeviceLost?.Invoke(this, EventArgs.Empty);
        }
    }

    ITexture IRenderBackend.Upload(in PixelLease lease, ReadOnlySpan<TileRect> tiles) => Upload(lease, tiles);

    void IRenderBackend.Draw(ITexture texture, in RectF destination, in NormalizedRect source, in DrawOptions options)
        => Draw(texture, destination, source, options);

    void IRenderBackend.DrawPlaceholder(in RectF destination, PlaceholderKind kind) => DrawPlaceholder(destination, kind);
}
