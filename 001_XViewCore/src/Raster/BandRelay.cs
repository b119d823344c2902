/*
 * Passes bands of pixel rows from a producer to a consumer through a fixed pool of three reusable
 * buffers. Post takes a free buffer, copies each band row into it and queues a slot on _filled.
 * The consumer pulls slots with TryTake and hands each buffer back through Recycle; without that,
 * Post blocks once all three buffers are out. Complete lets TryTake return false after the queue
 * drains, and Dispose shuts down both queues.
 */
using System.Collections.Concurrent;
using XView.Abstractions;

namespace XView.Core.Raster;

internal sealed class BandRelay : IDisposable
{
    /// <summary>
    /// Bounds both queues and the number of preallocated buffers, so at most three bands are in
    /// flight at once.
    /// </summary>
    private const int Depth = 3;

    private readonly BlockingCollection<BandSlot> _filled =
        new BlockingCollection<BandSlot>(Depth);
    private readonly BlockingCollection<byte[]> _free =
        new BlockingCollection<byte[]>(Depth);
    private readonly int _stride;
    private bool _disposed;

    public BandRelay(int width, int rowsPerBand)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rowsPerBand);

        // Four bytes per pixel; each buffer holds rowsPerBand rows at this stride.
        _stride = width * 4;
        for (int i = 0; i < Depth; i++)
        {
            _free.Add(new byte[(long)_stride * rowsPerBand]);
        }
    }

    public bool Post(PixelBuffer band, int top, int rows, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(band);

        byte[] storage;
        // Waits for a recycled buffer; cancellation or a completed free queue makes Post return
        // false instead of throwing.
        try
        {
            storage = _free.Take(ct);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        for (int row = 0; row < rows; row++)
        {
            Span<byte> source = band.RowSpan(row);
            // Only the first _stride bytes of each band row are copied, so band rows wider than
            // the relay width are trimmed.
            source[.._stride].CopyTo(storage.AsSpan(row * _stride));
        }

        try
        {
            // The slot carries top and rows along with the buffer, because the buffer may be only
            // partly filled.
            _filled.Add(new BandSlot(storage, top, rows), ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public bool TryTake(out BandSlot slot)
    {
        try
        {
            // Take blocks until a slot arrives; after Complete, once the queue is empty, it throws
            // InvalidOperationException, which ends the consumer loop with false.
            slot = _filled.Take();
            return true;
        }
        catch (InvalidOperationException)
        {
            slot = default;
            return false;
        }
    }

    public void Recycle(in BandSlot slot)
    {
        // After shutdown, returned buffers are simply dropped; a disposed queue can no longer be asked.
        if (_disposed || _free.IsAddingCompleted)
        {
            return;
        }

        // The free queue can still complete between the check above and this Add; the buffer is
        // then dropped.
        try
        {
            _free.Add(slot.Pixels);
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void Complete()
    {
        _filled.CompleteAdding();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Setting _disposed first makes Recycle stop touching the queues before they are disposed.
        _disposed = true;
        _filled.CompleteAdding();
        _free.CompleteAdding();
        _filled.Dispose();
        _free.Dispose();
    }
}
