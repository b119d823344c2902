namespace XView.App.Diagnostics;

/// <summary>Holds display-only percentages in a fixed-size ring buffer.</summary>
internal sealed class UsageHistory
{
	private readonly double[] _samples;
	private int _next;
	private int _count;

	/// <summary>Creates storage whose oldest sample is overwritten after its fixed capacity.</summary>
	internal UsageHistory(int capacity)
	{
		// Zero capacity would make the modulo arithmetic divide by zero.
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
		_samples = new double[capacity];
	}

	/// <summary>Gets the fixed number of samples retained in memory.</summary>
	internal int Capacity => _samples.Length;

	/// <summary>Gets the number of retained samples, up to <see cref="Capacity"/>.</summary>
	internal int Count => _count;

	/// <summary>Gets zero when no sample exists, otherwise the newest sample.</summary>
	internal double Latest => _count == 0 ? 0 : _samples[(_next - 1 + _samples.Length) % _samples.Length];

	/// <summary>Gets the largest retained sample, or zero when none are stored.</summary>
	internal double Maximum
	{
		get
		{
			double result = 0;

			// Order does not matter here; slots 0.._count-1 hold exactly the retained samples,
			// whether or not the buffer has wrapped.
			for (int i = 0; i < _count; i++)
			{
				double sample = _samples[i];

				if (sample > result)
					result = sample;
			}

			return result;
		}
	}

	/// <summary>Adds one percentage, replacing the oldest value once the history is full.</summary>
	internal void Add(double value)
	{
		_samples[_next] = value;
		_next = (_next + 1) % _samples.Length;

		if (_count < _samples.Length)
			_count++;
	}

	/// <summary>Copies retained samples in ascending recorded order, matching left-to-right charts.</summary>
	internal int CopyOldestFirst(System.Span<double> destination)
	{
		if (destination.Length < _count)
			throw new ArgumentException("표본을 담기에 자리가 모자란다.", nameof(destination));

		// Once full, _next points at the oldest sample; before that, the oldest sample is at 0.
		int start = _count < _samples.Length ? 0 : _next;

		for (int i = 0; i < _count; i++)
			destination[i] = _samples[(start + i) % _samples.Length];

		return _count;
	}

	/// <summary>Removes retained samples without changing storage capacity.</summary>
	internal void Clear()
	{
		// Zeroing the slots is not needed for correctness, since _count hides them.
		Array.Clear(_samples);
		_next = 0;
		_count = 0;
	}
}
