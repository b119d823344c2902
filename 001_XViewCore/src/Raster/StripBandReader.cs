using BitMiracle.LibTiff.Classic;
using XView.Core.Codecs;

namespace XView.Core.Raster;

/// <summary>
/// 스트립 TIFF 의 첫 디렉터리에서 줄 범위를 표본 그대로(8비트, 이어 붙은 표본) 읽어 띠 버퍼에 담는다.
/// 마지막에 푼 스트립 하나를 들고 있어, 띠 경계에 걸친 스트립을 두 번 풀지 않는다.
/// </summary>
internal sealed class StripBandReader : IDisposable
{
    private readonly Tiff? _tif;
    private readonly RecompressShape _shape;
    private readonly int _rowBytes;
    private readonly byte[] _strip = [];
    private int _stripIndex = -1;

    static StripBandReader() => TiffQuietErrorHandler.Install();

    public StripBandReader(string path, RecompressShape shape)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _shape = shape;
        _rowBytes = shape.Width * shape.SamplesPerPixel;

        try
        {
            _tif = Tiff.Open(path, "r");
        }
        catch (IOException)
        {
            _tif = null;
        }
        catch (UnauthorizedAccessException)
        {
            _tif = null;
        }

        if (_tif is null || !_tif.SetDirectory(0) || shape.RowsPerStrip <= 0)
        {
            _tif?.Dispose();
            _tif = null;
            return;
        }

        // JPEG strips stored as YCbCr come back as RGB samples, the layout the shape promises.
        if (_tif.GetField(TiffTag.COMPRESSION)?[0].ToInt() == (int)Compression.JPEG
            && _tif.GetField(TiffTag.PHOTOMETRIC)?[0].ToInt() == (int)Photometric.YCBCR)
        {
            _tif.SetField(TiffTag.JPEGCOLORMODE, JpegColorMode.RGB);
        }

        _strip = new byte[Math.Max(_tif.StripSize(), (int)Math.Min(int.MaxValue, (long)_rowBytes * shape.RowsPerStrip))];
    }

    public bool IsOpen => _tif is not null;

    /// <summary>
    /// [top, top + rows) 줄을 <paramref name="destination"/> 의 앞에서부터 줄 폭(가로·표본 수)으로 채운다.
    /// 스트립 하나라도 읽지 못하면 false, 취소는 예외로 알린다.
    /// </summary>
    public bool TryRead(int top, int rows, byte[] destination, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (_tif is null || top < 0 || rows <= 0 || top + rows > _shape.Height
            || (long)rows * _rowBytes > destination.Length)
        {
            return false;
        }

        int perStrip = _shape.RowsPerStrip;
        for (int row = top; row < top + rows;)
        {
            ct.ThrowIfCancellationRequested();

            int strip = row / perStrip;
            if (strip != _stripIndex)
            {
                // The cached index is dropped first, so a failed read never leaves a half-filled
                // strip marked as valid.
                _stripIndex = -1;
                if (_tif.ReadEncodedStrip(strip, _strip, 0, -1) <= 0)
                {
                    return false;
                }

                _stripIndex = strip;
            }

            // Copies the rows this strip holds, up to the end of the requested range.
            int stripTop = strip * perStrip;
            int count = Math.Min(stripTop + perStrip, top + rows) - row;
            Array.Copy(_strip, (long)(row - stripTop) * _rowBytes, destination, (long)(row - top) * _rowBytes, (long)count * _rowBytes);
            row += count;
        }

        return true;
    }

    public void Dispose() => _tif?.Dispose();
}
