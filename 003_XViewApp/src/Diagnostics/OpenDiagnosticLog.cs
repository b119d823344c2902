using System.Globalization;


namespace XView.App.Diagnostics;

/// <summary>
/// Writes the requested, completed, and opened-window image lifecycle events together.
/// </summary>
/// <remarks>
/// Each line repeats the request token because an opened-window event may be queued after
/// its matching load begins; ordinary log offsets alone cannot prove which load owns it.
/// </remarks>
internal static class OpenDiagnosticLog
{
	/// <summary>Gets the diagnostic log shared with the feedback attachment.</summary>
	internal static string FilePath => DiagnosticLog.FilePath;

	/// <summary>Queues an image-open request before decoding starts.</summary>
	internal static void Requested(OpenOrigin origin, string path, long requestId)
		=> Queue("request", origin, path, $"request={requestId}");

	/// <summary>Queues an image-open completion beside its request and OpenedInWindow.</summary>
	internal static void Completed(
		OpenOrigin origin, string path, long requestId, bool success, string detail)
		=> Queue(success ? "opened" : "failed", origin, path,
			string.IsNullOrWhiteSpace(detail) ? $"request={requestId}" : $"request={requestId} {detail}");

	/// <summary>Queues an image-open result that was discarded as stale.</summary>
	internal static void Discarded(OpenOrigin origin, string path, long requestId)
		=> Queue("stale", origin, path, $"request={requestId}");

	/// <summary>Flushes image diagnostics without changing the shared log file path.</summary>
	internal static Task FlushAsync(CancellationToken ct) => DiagnosticLog.FlushAsync(ct);

	/// <summary>
	/// Formatting happens on the calling thread, so the timestamp records when the event happened,
	/// not when the line is written.
	/// </summary>
	private static void Queue(string action, OpenOrigin origin, string path, string detail)
		=> DiagnosticLog.WriteFormatted(Format(action, origin, path, detail));

	private static string Format(string action, OpenOrigin origin, string path, string detail)
	{
		// Keep only the parent folder and filename: request logs otherwise expose full profile and album paths.
		string fileName;

		try
		{
			// GetFullPath resolves relative input, so the parent folder is taken from the real
			// location.
			string full = Path.GetFullPath(path);
			string name = Path.GetFileName(full);
			// A root path such as C:\ has no parent name; the bare filename is used then.
			string folder = Path.GetFileName(Path.GetDirectoryName(full));
			// Example: C:\Users\me\Pictures\Trip\a.jpg is logged as Trip\a.jpg.
			fileName = string.IsNullOrEmpty(folder) ? name : Path.Combine(folder, name);
		}
		catch (Exception rejected) when (rejected is ArgumentException or NotSupportedException or PathTooLongException)
		{
			fileName = "<invalid-path>";
		}

		string suffix = string.IsNullOrWhiteSpace(detail) ? string.Empty : " detail=" + detail;
		// Invariant culture keeps timestamps and numbers the same on every locale; the offset
		// makes lines from different time zones comparable.
		return string.Create(
			CultureInfo.InvariantCulture,
			$"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {action} origin={origin} target={fileName}{suffix}{Environment.NewLine}");
	}
}
