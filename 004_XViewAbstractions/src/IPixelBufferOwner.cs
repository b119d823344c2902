namespace XView.Abstractions;

/// <summary><see cref="PixelBuffer"/>를 반환받는 소유자다.</summary>
public interface IPixelBufferOwner
{
    /// <summary>
    /// Returns a buffer to the pool that handed it out.
    /// </summary>
    void Release(PixelBuffer buffer);
}
