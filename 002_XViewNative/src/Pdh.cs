using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace XView.Native;

/// <summary>
/// Performance Data Helper (pdh.dll): the counter queries behind the GPU meter. Every call
/// returns the PDH status; 0 is success.
/// </summary>
public static partial class Pdh
{
    public const uint ERROR_SUCCESS = 0;
    public const uint PDH_MORE_DATA = 0x800007D2;
    public const uint PDH_NO_DATA = 0x800007D5;

    private const string Library = "pdh.dll";

    [LibraryImport(Library, EntryPoint = "PdhOpenQueryW", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static partial uint OpenQuery(string? dataSource, nint userData, out PdhQueryHandle query);

    /// <summary>
    /// The English form takes the counter path in English whatever the system language is.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "PdhAddEnglishCounterW", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static partial uint AddEnglishCounter(PdhQueryHandle query, string counterPath, nint userData, out nint counter);

    [LibraryImport(Library, EntryPoint = "PdhCollectQueryData")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static partial uint CollectQueryData(PdhQueryHandle query);

    /// <summary>
    /// Fills <paramref name="buffer"/> with <see cref="PdhCounterValueItem"/>s; with too small a
    /// buffer it returns <see cref="PDH_MORE_DATA"/> and the size it needs in <paramref name="bytes"/>.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "PdhGetFormattedCounterArrayW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static partial uint GetFormattedCounterArray(nint counter, uint format, ref uint bytes, out uint count, nint buffer);

    [LibraryImport(Library, EntryPoint = "PdhCloseQuery")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial uint CloseQuery(nint query);
}

/// <summary>A PDH query; releasing it closes the query and the counters added to it.</summary>
public sealed class PdhQueryHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public PdhQueryHandle() : base(ownsHandle: true)
    {
    }

    protected override bool ReleaseHandle() => Pdh.CloseQuery(handle) == Pdh.ERROR_SUCCESS;
}
