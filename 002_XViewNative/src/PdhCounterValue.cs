using System.Runtime.InteropServices;

namespace XView.Native;

/// <summary>
/// Layout must match the native PDH counter value.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PdhCounterValue
{
    internal uint Status;
    internal double Double;
}

[StructLayout(LayoutKind.Sequential)]
internal struct PdhCounterValueItem
{
    internal nint Name;
    internal PdhCounterValue Value;
}
