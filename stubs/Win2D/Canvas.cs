// Stand-in for Win2D's Microsoft.Graphics.Canvas (package Microsoft.Graphics.Win2D, a Direct2D renderer
// served only for Windows). It lets Render and App compile elsewhere; it draws nothing: making a device
// throws PlatformNotSupportedException, and every other object needs one. Members are those the code calls.
using System.Numerics;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.Effects;
using Windows.Storage.Streams;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

public interface ICanvasResourceCreator
{
    CanvasDevice Device { get; }
}

public interface ICanvasImage : IDisposable, IGraphicsEffectSource
{
}

public enum CanvasAlphaMode
{
    Premultiplied = 0,
    Straight = 1,
    Ignore = 2,
}

public enum CanvasImageInterpolation
{
    NearestNeighbor = 0,
    Linear = 1,
    Cubic = 2,
    MultiSampleLinear = 3,
    Anisotropic = 4,
    HighQualityCubic = 5,
}

public sealed class CanvasDevice : ICanvasResourceCreator, IDisposable
{
    public CanvasDevice() => throw new PlatformNotSupportedException("Win2D stand-in: a GPU device needs Windows and the Microsoft.Graphics.Win2D package.");

    public CanvasDevice Device => this;

    /// <summary>
    /// Handlers are dropped here, so DeviceLost never fires; Win2D raises it when the device is
    /// lost.
    /// </summary>
    public event TypedEventHandler<CanvasDevice, object>? DeviceLost { add { } remove { } }

    public int MaximumBitmapSizeInPixels => throw new PlatformNotSupportedException();

    public bool IsDeviceLost(int hresult) => throw new PlatformNotSupportedException();

    public void Dispose()
    {
    }
}

public sealed class CanvasSwapChain : IDisposable
{
    public CanvasSwapChain(ICanvasResourceCreator resourceCreator, float width, float height, float dpi) =>
        throw new PlatformNotSupportedException();

    public void ResizeBuffers(float newWidth, float newHeight, float newDpi) => throw new PlatformNotSupportedException();

    public CanvasDrawingSession CreateDrawingSession(Color clearColor) => throw new PlatformNotSupportedException();

    public void Present() => throw new PlatformNotSupportedException();

    public void Dispose()
    {
    }
}

public sealed class CanvasDrawingSession : IDisposable
{
    CanvasDrawingSession()
    {
    }

    public Matrix3x2 Transform { get; set; }

    public void FillRectangle(Rect rect, Color color) => throw new PlatformNotSupportedException();

    public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth) =>
        throw new PlatformNotSupportedException();

    public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle, float opacity,
        CanvasImageInterpolation interpolation) => throw new PlatformNotSupportedException();

    public void Dispose()
    {
    }
}

public class CanvasBitmap : ICanvasImage
{
    CanvasBitmap()
    {
    }

    public static CanvasBitmap CreateFromBytes(ICanvasResourceCreator resourceCreator, IBuffer buffer, int widthInPixels,
        int heightInPixels, DirectXPixelFormat format, float dpi, CanvasAlphaMode alpha) =>
        throw new PlatformNotSupportedException();

    public void Dispose()
    {
    }
}
