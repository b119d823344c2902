using XView.Abstractions;

namespace XView.Render.Backend;

public interface ITexture : IDisposable
{
    int PixelWidth { get; }
    int PixelHeight { get; }
    PageDimensions SourceSize { get; }
    ImageOrientation Orientation { get; }

    bool IsOpaque { get; }

    /// <summary>올린 바이트 수.</summary>
    long ByteLength { get; }

    /// <summary>
    /// A single upload gives 1.
    /// </summary>
    int TileCount { get; }

    /// <summary>장치 분실로 무효화되었는지. 무효 핸들로 그리는 일을 막는다.</summary>
    bool IsLost { get; }
}
