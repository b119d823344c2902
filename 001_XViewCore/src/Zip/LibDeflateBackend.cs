using XView.Native;

namespace XView.Core.Zip;

/// <summary>
/// Whether the native inflate fast path is available, decided once per process.
/// </summary>
public static class LibDeflateBackend
{
    private const string DisableVariable = "XVIEW_DISABLE_LIBDEFLATE";

    /// <summary>
    /// True when libdeflate's dynamic library was located and its entry points resolved, so decompression
    /// runs through libdeflate rather than the managed fallback. Fixed for the process lifetime — the probe
    /// runs at most once, never per call.
    /// </summary>
    public static bool IsAvailable { get; } = Probe();

    private static bool Probe()
    {
        // Any non-empty value disables the fast path, including "0" or "false". It is checked
        // before the library is touched.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(DisableVariable)))
            return false;

        try
        {
            // Allocating and freeing one decompressor proves that the library loads and its entry
            // points bind. A zero handle counts as unavailable.
            nint decompressor = LibDeflate.AllocateDecompressor();
            if (decompressor == nint.Zero)
                return false;

            LibDeflate.FreeDecompressor(decompressor);
            return true;
        }
        catch (DllNotFoundException)
        {
            // The library could not be located. This is a performance miss, not a failure: the managed
            // path takes over.
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            // The library loaded but lacks an expected export, and this is treated like a missing
            // library.
            return false;
        }
        catch (BadImageFormatException)
        {
            // A library that exists but cannot be loaded on this platform — wrong architecture in the
            // container, for instance. Refusing that visibly would turn a recoverable condition into a
            // startup crash.
            return false;
        }
    }
}
