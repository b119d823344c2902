using System.Diagnostics;


namespace XView.App.Diagnostics;

/// <summary>Keeps the previous CPU and GPU boundary needed to sample usage.</summary>
internal sealed class ResourceProbe : IDisposable
{
	private static readonly TimeSpan MinimumGap = TimeSpan.FromMilliseconds(100);
	private readonly TimeSpan _trustedGap;
	private readonly Process _process = Process.GetCurrentProcess();
	private readonly GpuEngineUsage _gpu = new();
	private readonly int _processorCount = Environment.ProcessorCount;
	private TimeSpan _lastProcessorTime;
	private long _lastStamp;
	private bool _hasBaseline;
	private bool _disposed;

	/// <summary>Creates a probe with its caller-defined measurement gap.</summary>
	internal ResourceProbe(TimeSpan trustedGap)
	{
		// The trusted gap must exceed 100 ms, or no interval could ever pass both checks.
		ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(trustedGap, MinimumGap);
		_trustedGap = trustedGap;
	}

	internal bool IsGpuAvailable => _gpu.IsAvailable;

	/// <summary>Samples process resources over one caller-timed event boundary.</summary>
	/// <returns>
	/// Null for the first boundary, or when the previous boundary lies less than 100 ms
	/// or more than the trusted gap ago; otherwise the sampled usage.
	/// </returns>
	internal ResourceSample? Sample()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		// Refresh is required; without it, Process returns cached processor and memory values.
		_process.Refresh();

		TimeSpan processorTime = _process.TotalProcessorTime;
		long stamp = Stopwatch.GetTimestamp();
		long workingSet = _process.WorkingSet64;
		TimeSpan elapsed = _hasBaseline ? Stopwatch.GetElapsedTime(_lastStamp, stamp) : TimeSpan.Zero;

		// Intervals that are too short or too long only move the baseline, so the next sample
		// measures a clean span.
		if (!_hasBaseline || elapsed < MinimumGap || elapsed > _trustedGap)
		{
			Rebase(processorTime, stamp);
			return null;
		}

		double cpu = ProcessorUsageRate.Percent(processorTime - _lastProcessorTime, elapsed, _processorCount);
		double? gpu = _gpu.Read();
		Rebase(processorTime, stamp);
		// Pool bytes are always 0 from this probe.
		return new ResourceSample(cpu, workingSet, 0, gpu);
	}

	private void Rebase(TimeSpan processorTime, long stamp)
	{
		// Collects GPU counters at the same point as the CPU baseline.
		_gpu.Read();
		_lastProcessorTime = processorTime;
		_lastStamp = stamp;
		_hasBaseline = true;
	}

	public void Dispose()
	{
		if (_disposed)
			return;

		_disposed = true;
		_gpu.Dispose();
		_process.Dispose();
	}
}

/// <summary>
/// Carries resource inputs; CPU and GPU are percentages, and memory values are bytes.</summary>
internal readonly record struct ResourceSample(
	double CpuPercent,
	long WorkingSetBytes,
	long PoolBytes,
	double? GpuPercent);
