/*
 * Takes one page from the page provider at full quality and encodes its leased BGRA pixels as PNG
 * bytes. A bad index, a missing size, a refused lease or a failed encode returns null instead of
 * throwing.
 */
using SkiaSharp;
using XView.Abstractions;
using XView.Core.Pipeline;

namespace XView.App.Panes;

/// <summary>
/// 페이지 한 장을 내보내기 품질로 받아 클립보드에 올릴 PNG 바이트로 만든다.
/// </summary>
internal static class ClipboardPageEncoder
{
    public static byte[]? TryEncode(PageProvider provider, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // The unsigned cast also rejects negative indexes in this one comparison.
        if ((uint)pageIndex >= (uint)provider.PageCount)
        {
            return null;
        }

        Span<PageSizeInfo> sizes = stackalloc PageSizeInfo[1];
        if (provider.GetPageSizes(pageIndex, sizes) != 1)
        {
            return null;
        }

        PageDimensions size = sizes[0].Size;
        // Lower quality is not allowed, so the clipboard gets the page's full size; TryLease may
        // still change quality by reference.
        PageQuality quality = provider.SnapQuality(pageIndex, size.Width, size.Height, allowLowerQuality: false);
        if (!provider.TryLease(pageIndex, ref quality, out PixelLease lease))
        {
            return null;
        }

        using (lease)
        {
            // The pixels are copied into an array so they can be pinned for Skia.
            byte[] pixels = lease.Pixels.ToArray();
            unsafe
            {
                fixed (byte* p = pixels)
                using (SKImage image = SKImage.FromPixelCopy(
                    new SKImageInfo(lease.Width, lease.Height, SKColorType.Bgra8888,
                        lease.IsOpaque ? SKAlphaType.Opaque : SKAlphaType.Premul),
                    (nint)p,
                    lease.Stride))
                using (SKData? encoded = image?.Encode(SKEncodedImageFormat.Png, quality: 100))
                {
                    return encoded?.ToArray();
                }
            }
        }
    }
}
