using System.Globalization;
using System.Text;

namespace XView.App.Diagnostics;

public static partial class StartupTrace
{
	/// <summary>
	/// Writes every completed mark as "stage ms" to the diagnostic log, once per process.
	/// </summary>
	/// <remarks>
	/// Runs on ProcessExit, so it writes synchronously: a write queued on the thread pool may never
	/// run once the process is going down.
	/// </remarks>
	private static void Dump()
	{
		if (Interlocked.Exchange(ref _dumped, 1) != 0)
			return;

		int count = Math.Min(Volatile.Read(ref _count), Capacity);
		var text = new StringBuilder();
		string stamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture);

		for (int i = 0; i < count; i++)
		{
			// A slot whose name is not written yet belongs to a mark still in progress.
			string? name = Volatile.Read(ref Names[i]);
			if (name is null)
				continue;

			text.Append(CultureInfo.InvariantCulture,
				$"[{stamp}] startup-trace detail={name} {Millis[i]:F1}ms{Environment.NewLine}");
		}

		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(DiagnosticLog.FilePath)!);
			File.AppendAllText(DiagnosticLog.FilePath, text.ToString(), Encoding.UTF8);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
		{
			// The trace is a developer aid; exiting must not fail because of it.
		}
	}
}
