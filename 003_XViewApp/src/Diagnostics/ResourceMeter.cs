using Microsoft.UI.Xaml;


namespace XView.App.Diagnostics;

/// <summary>Hosts the resource probe and publishes null for one failed sample.</summary>
internal sealed class ResourceMeter : IDisposable
{
	internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
	/// <summary>
	/// Gaps longer than four ticks, such as after a suspend or a stopped timer, are discarded
	/// instead of averaged across the pause.
	/// </summary>
	private static readonly TimeSpan TrustedGap = Interval * 4;
	private readonly Action<ResourceSample?> _publish;
	private readonly DispatcherTimer _timer = new() { Interval = Interval };
	private readonly CancellationTokenSource _stopping = new();
	private ResourceProbe? _probe;
	private bool _sampling;
	private bool _disposed;

	/// <summary>Creates a meter that delivers on the Timer's UI thread.</summary>
	internal ResourceMeter(Action<ResourceSample?> publish)
	{
		ArgumentNullException.ThrowIfNull(publish);
		_publish = publish;
		_timer.Tick += OnTick;
	}

	/// <summary>Starts sampling on the UI thread, and does nothing after disposal.</summary>
	internal void Start()
	{
		if (!_disposed && !_timer.IsEnabled)
			_timer.Start();
	}

	/// <summary>Stops the periodic timer while leaving its settings intact.</summary>
	internal void Stop() => _timer.Stop();

	private void OnTick(object? sender, object? args)
	{
		// Prevents overlapping samples when a tick arrives before the previous sample has
		// finished.
		if (_sampling || _disposed)
			return;

		_sampling = true;
		_ = SampleAsync();
	}

	private async Task SampleAsync()
	{
		try
		{
			// The sample runs off the UI thread; ConfigureAwait(true) returns to the UI thread so
			// _publish and the flags are touched only there.
			ResourceSample? sample = await Task.Run(TakeSample, _stopping.Token)
				.ConfigureAwait(true);

			// Dispose may have run during the await, so nothing is published after disposal.
			if (!_disposed)
				_publish(sample);
		}
		catch (OperationCanceledException)
		{
		}
		catch (InvalidOperationException)
		{
			// A failure stops the meter permanently and publishes null, so the display shows
			// unknown.
			Fail();
		}
		catch (System.ComponentModel.Win32Exception)
		{
			Fail();
		}
		catch (NotSupportedException)
		{
			Fail();
		}
		finally
		{
			_sampling = false;

			// Dispose skipped Release because a sample was still running, so cleanup is finished
			// here.
			if (_disposed)
				Release();
		}
	}

	/// <summary>
	/// The probe is created lazily on the worker thread, so opening PDH and the process handle
	/// stays off the UI thread.
	/// </summary>
	private ResourceSample? TakeSample()
		=> (_probe ??= new ResourceProbe(TrustedGap)).Sample();

	private void Fail()
	{
		Stop();

		if (!_disposed)
			_publish(null);
	}

	public void Dispose()
	{
		if (_disposed)
			return;

		_disposed = true;
		_timer.Stop();
		_timer.Tick -= OnTick;
		_stopping.Cancel();

		// While a sample runs, the probe is still in use; SampleAsync releases it when the sample
		// finishes.
		if (!_sampling)
			Release();
	}

	private void Release()
	{
		_probe?.Dispose();
		_probe = null;
		_stopping.Dispose();
	}
}
