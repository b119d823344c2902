using System.Runtime.InteropServices;

using XView.Native;

namespace XView.App.Diagnostics;

internal sealed partial class GpuEngineUsage
{
	/// <summary>
	/// Sums the utilization of this process's engines: the instances whose name starts with
	/// <paramref name="prefix"/> ("pid_1234_"). Every engine of every process is in the array.
	/// </summary>
	private static unsafe double? Fold(nint buffer, uint count, string prefix)
	{
		var items = new ReadOnlySpan<PdhCounterValueItem>((void*)buffer, checked((int)count));
		double total = 0;

		foreach (ref readonly PdhCounterValueItem item in items)
		{
			// An instance whose own status failed (an engine that just went away) adds nothing.
			if (item.Value.Status != Pdh.ERROR_SUCCESS)
				continue;

			string? name = Marshal.PtrToStringUni(item.Name);
			if (name is not null && name.StartsWith(prefix, StringComparison.Ordinal))
				total += item.Value.Double;
		}

		return total;
	}
}
