/*
 * Contract for a render backend: upload pixels as textures, draw them or placeholders between
 * BeginFrame and EndFrame, and report device loss so the caller can try TryRecoverDevice.
 */
using XView.Abstractions;

namespace XView.Render.Backend;

public interface IRenderBackend : IDisposable
{
    event EventHandler DeviceLost;
    bool IsDeviceLost { get; }
    int MaxTextureDimension { get; }

    ITexture Upload(in PixelLease lease, ReadOnlySpan<TileRect> tiles);

    ITexture Upload(ReadOnlySpan<byte> pixels, int stride, int pixelWidth, int pixelHeight, bool isOpaque);

    void BeginFrame();
    void Draw(ITexture texture, in RectF destination, in NormalizedRect source, in DrawOptions options);

    void DrawPlaceholder(in RectF destination, PlaceholderKind kind);

    void EndFrame();

    /// <returns>회복했으면 <see langword="true"/>, 다시 쓸 수 없는 상태면 <see langword="false"/>.</returns>
    bool TryRecoverDevice();
}
