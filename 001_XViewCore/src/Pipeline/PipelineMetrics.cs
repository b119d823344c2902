/*
 * Tracks how the pipeline performs: read and decode times in histograms that favour recent
 * samples, a smoothed cost per megapixel, and decaying counts of cache lease hits and misses and
 * of decodes never leased. The record methods add samples under one lock, while the in-flight and
 * queued counts use atomic or volatile writes outside it. Snapshot first decays the counters to
 * the present, then builds a PipelineStats from both p95 figures, the derived ratios and the cache
 * byte figures the caller passes in.
 */
namespace XView.Core.Pipeline;

/// <summary>
/// Physical timings and rates the pipeline keeps for itself.
/// </summary>
/// <remarks>
/// The <see cref="PipelineStats"/> record design and the <see cref="DecayingHistogram"/> is what computes it.
/// </remarks>
internal sealed class PipelineMetrics {
	// p95: the planner's budgeting tail
	private const double DecodeQuantile = 0.95;

	private readonly TimeProvider _time;
	private readonly TimeSpan _window;
	private readonly DecayingHistogram _decode;
	private readonly DecayingHistogram _read;
	private double _msPerMegapixel;
	private double _hits;
	private double _misses;
	private double _completedDecodes;
	private double _wastedDecodes;
	private long _lastRateTimestamp;
	private int _inFlight;
	private int _queued;
	private readonly Lock _gate = new Lock();

	internal PipelineMetrics(TimeProvider time, TimeSpan window) {
		ArgumentNullException.ThrowIfNull(time);
		ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(window, TimeSpan.Zero);
		_time = time;
		_window = window;
		_decode = new DecayingHistogram(window);
		_read = new DecayingHistogram(window);
	}

	internal TimeSpan Window => _window;

	internal int InFlightCount => Volatile.Read(ref _inFlight);

	internal int QueuedCount => Volatile.Read(ref _queued);

	/// <summary>
	/// The current timestamp from the time provider.
	/// </summary>
	internal long Timestamp() {
		return _time.GetTimestamp();
	}

	internal double ElapsedMs(long startTimestamp) {
		return _time.GetElapsedTime(startTimestamp).TotalMilliseconds;
	}

	internal void RecordRead(double elapsedMs) {
		var now = _time.GetTimestamp();
		// The timestamp is read before taking the lock, so time spent waiting for the lock is not
		// charged to the sample.
		using (_gate.EnterScope()) _read.Add(elapsedMs, now, _time.TimestampFrequency);
	}

	internal void RecordDecode(double elapsedMs, double megapixels) {
		var now = _time.GetTimestamp();
		using (_gate.EnterScope()) {
			_decode.Add(elapsedMs, now, _time.TimestampFrequency);
			if (megapixels > 0) {
				var sample = elapsedMs / megapixels;
				// The first positive sample seeds the average; after that each sample has a weight
				// of 0.2, e.g. 10 ms/MP then a 20 ms/MP sample gives 12.
				_msPerMegapixel = _msPerMegapixel <= 0 ? sample : _msPerMegapixel * 0.8 + sample * 0.2;
			}
		}
	}

	internal void RecordLease(bool hit) {
		using (_gate.EnterScope()) {
			if (hit) _hits++;
			else _misses++;
		}
	}

	/// <summary>
	/// Records a decode that has just materialised a bitmap.
	/// </summary>
	internal void RecordDecodeRetired(bool wasLeased) {
		using (_gate.EnterScope()) {
			_completedDecodes++;
			// A decode that finishes without ever being leased counts toward the wasted ratio.
			if (!wasLeased) _wastedDecodes++;
		}
	}

	/// <summary>
	/// The queued count is replaced outright, while the in-flight count is adjusted by deltas.
	/// </summary>
	internal void SetQueued(int queued) {
		Volatile.Write(ref _queued, queued);
	}

	internal void AddInFlight(int delta) {
		Interlocked.Add(ref _inFlight, delta);
	}
	/// <summary>
	/// Constructs a <see cref="PipelineStats"/> which includes data from queue
	/// </summary>
	internal PipelineStats Snapshot(in CacheLoad cache) {
		var now = _time.GetTimestamp();
		var frequency = _time.TimestampFrequency;
		using (_gate.EnterScope()) {
			DecayRates(now, frequency);
			var leases = _hits + _misses;
			var decodes = _completedDecodes;
			return new PipelineStats(
				_decode.Snapshot(DecodeQuantile, now, frequency),
				_read.Snapshot(DecodeQuantile, now, frequency),
				_msPerMegapixel,
				Volatile.Read(ref _inFlight),
				Volatile.Read(ref _queued),
				decodes <= 0 ? 0 : _wastedDecodes / decodes,
				new CacheLoad(cache.BytesUsed, cache.BytesBudget, leases <= 0 ? 0 : _hits / leases),
				_window);
		}
	}

	private void DecayRates(long now, long frequency) {
		// The first call only sets the reference time; nothing decays until there is a prior
		// timestamp.
		if (_lastRateTimestamp == 0 || frequency <= 0) {
			_lastRateTimestamp = now;
			return;
		}

		var elapsed = now - _lastRateTimestamp;
		if (elapsed <= 0) return;
		_lastRateTimestamp = now;
		// For a 10 s window and 5 s elapsed, the factor is exp(-0.5), about 0.61, so older counts
		// fade and the ratios lean toward recent activity.
		var factor = Math.Exp(-((double)elapsed / frequency) / _window.TotalSeconds);
		if (factor >= 1) return;
		_hits *= factor;
		_misses *= factor;
		_completedDecodes *= factor;
		_wastedDecodes *= factor;
	}
}
