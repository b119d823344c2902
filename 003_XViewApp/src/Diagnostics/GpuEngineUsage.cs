using System.Globalization;
using System.Runtime.InteropServices;

using XView.Native;


namespace XView.App.Diagnostics;

/// <summary>Samples Windows' GPU Engine performance counters for the current process.</summary>
internal sealed partial class GpuEngineUsage : IDisposable
{
	/// <summary>
	/// The wildcard returns one instance per engine of every process, so results are narrowed to
	/// this process by the instance-name prefix.
	/// </summary>
	private const string CounterPath = @"\GPU Engine(*)\Utilization Percentage";
	// PDH_FMT_DOUBLE | PDH_FMT_NOCAP100
	private const uint Format = 0x8200;
	private const uint NoData = Pdh.PDH_NO_DATA;
	private readonly string _prefix;
	private readonly PdhQueryHandle? _query;
	private readonly nint _counter;
	private nint _buffer;
	private uint _bufferBytes;
	private bool _disposed;

	/// <summary>
	/// Creates an unavailable source when PDH cannot expose the current process.</summary>
	internal GpuEngineUsage()
	{
		// Built even when PDH is unavailable, so the field is always set.
		_prefix = string.Create(CultureInfo.InvariantCulture, $"pid_{Environment.ProcessId}_");
		uint status = Pdh.OpenQuery(null, 0, out PdhQueryHandle query);

		if (status != Pdh.ERROR_SUCCESS)
		{
			// On failure _query stays null, which is what IsAvailable reports.
			query.Dispose();
			return;
		}

		status = Pdh.AddEnglishCounter(query, CounterPath, 0, out nint counter);

		if (status != Pdh.ERROR_SUCCESS)
		{
			query.Dispose();
			return;
		}

		// Utilization is a rate counter that needs two collections, so this first call gives the
		// first Read a baseline.
		Pdh.CollectQueryData(query);
		_query = query;
		_counter = counter;
	}

	/// <summary>Gets a value indicating whether a GPU Engine counter could be opened.</summary>
	internal bool IsAvailable => _query is not null;

	/// <summary>
	/// Collects the GPU Engine counters and returns this process's utilization percentage.
	/// </summary>
	/// <returns>
	/// Zero when the counters report no data, or null when the counters cannot be read.
	/// </returns>
	internal double? Read()
	{
		if (_query is null || _disposed)
			return null;

		if (Pdh.CollectQueryData(_query) != Pdh.ERROR_SUCCESS)
			return null;

		uint bytes = _bufferBytes;
		// The first call may pass a null buffer with zero bytes; PDH then reports the size it
		// needs through bytes.
		uint status = Pdh.GetFormattedCounterArray(_counter, Format, ref bytes, out uint count, _buffer);

		// Retried only once; if the array grew again in the meantime, the status below returns
		// null for this sample.
		if (status == Pdh.PDH_MORE_DATA)
		{
			Grow(bytes);
			bytes = _bufferBytes;
			status = Pdh.GetFormattedCounterArray(_counter, Format, ref bytes, out count, _buffer);
		}

		// No matching instances, for example before this process has used the GPU, counts as idle
		// rather than unreadable.
		if (status == NoData)
			return 0;

		if (status != Pdh.ERROR_SUCCESS || _buffer == 0)
			return null;

		return Fold(_buffer, count, _prefix);
	}

	/// <summary>Replaces the counter buffer with one of the requested size.</summary>
	private unsafe void Grow(uint bytes)
	{
		// Contents are not kept because the next call rewrites the whole array.
		if (_buffer != 0)
			NativeMemory.Free((void*)_buffer);

		_buffer = (nint)NativeMemory.Alloc(bytes);
		_bufferBytes = bytes;
	}

	public unsafe void Dispose()
	{
		if (_disposed)
			return;

		_disposed = true;

		if (_buffer != 0)
		{
			NativeMemory.Free((void*)_buffer);
			_buffer = 0;
			_bufferBytes = 0;
		}

		_query?.Dispose();
	}
}
