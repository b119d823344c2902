using System.Diagnostics;


namespace XView.App.Diagnostics;

/// <summary>
/// Records named start-up duration boundaries only when developer diagnostics request them.
/// </summary>
/// <remarks>
/// Each slot's name is written after its duration, so the exit handler publishes only
/// completed boundaries.
/// </remarks>
public static partial class StartupTrace
{
	private const int Capacity = 64;
	/// <summary>
	/// Fixed arrays avoid allocating during start-up; marks past 64 are dropped.
	/// </summary>
	private static readonly string[] Names = new string[Capacity];
	private static readonly double[] Millis = new double[Capacity];
	/// <summary>
	/// Added to every mark so durations count from process start rather than from when this class
	/// is first used.
	/// </summary>
	private static readonly double ProcessStartOffsetMs;
	private static readonly long Origin;
	private static int _count;
	private static int _dumped;

	static StartupTrace()
	{
		IsEnabled = string.Equals(
			Environment.GetEnvironmentVariable("XVIEW_STARTUP_TRACE"), "1", StringComparison.Ordinal);
		Origin = Stopwatch.GetTimestamp();
		// Captured before the process lookup, so the offset does not include the lookup's own
		// time.
		DateTime now = DateTime.Now;

		if (!IsEnabled)
			return;

		try
		{
			using Process process = Process.GetCurrentProcess();
			ProcessStartOffsetMs = (now - process.StartTime).TotalMilliseconds;
		}
		catch (Exception rejected) when (
			rejected is InvalidOperationException or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
		{
			// NaN makes every later mark NaN instead of reporting a wrong start offset.
			ProcessStartOffsetMs = double.NaN;
		}

		// Hooked only when enabled, so disabled launches pay nothing at exit.
		AppDomain.CurrentDomain.ProcessExit += static (_, _) => Dump();
	}

	/// <summary>Gets whether this launch collects marks and publishes a relative report.</summary>
	public static bool IsEnabled { get; }

	/// <summary>Records a named boundary. It is an intentional no-op when disabled.</summary>
	public static void Mark(string stage)
	{
		if (!IsEnabled)
			return;

		// Interlocked gives each caller its own slot; the counter keeps rising after Capacity, and
		// the extra marks are discarded.
		int index = Interlocked.Increment(ref _count) - 1;

		if (index >= Capacity)
			return;

		Millis[index] = Stopwatch.GetElapsedTime(Origin).TotalMilliseconds + ProcessStartOffsetMs;
		// The name is written last with a volatile write, so a reader that sees the name also sees
		// its duration.
		Volatile.Write(ref Names[index], stage);
	}

	/// <summary>Records a boundary only the first time the shared latch is claimed.</summary>
	public static void MarkOnce(string stage, ref int latch)
	{
		// Exchange lets only the first caller for a given latch record the mark, even across
		// threads.
		if (!IsEnabled || Interlocked.Exchange(ref latch, 1) != 0)
			return;

		Mark(stage);
	}
}
