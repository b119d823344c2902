/*
 * Interop structs laid out sequentially: a status with a double value, and one paired with a name
 * pointer.
 */
using System.Runtime.InteropServices;

namespace XView.Native;

[StructLayout(LayoutKind.Sequential)]
public struct PdhCounterValue
{
    public uint Status;
    public double Double;
}

[StructLayout(LayoutKind.Sequential)]
public struct PdhCounterValueItem
{
    public nint Name;
    public PdhCounterValue Value;
}
