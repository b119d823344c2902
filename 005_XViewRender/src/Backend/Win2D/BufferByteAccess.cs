using System.Runtime.InteropServices;
using WinRT;

namespace XView.Render.Backend.Win2D;

/// <summary>
/// IBufferByteAccess uses a stable documented COM identifier.
/// </summary>
internal static class BufferByteAccess
{
    /// <summary>
    /// Interface identifier used to query the byte-access interface on a WinRT buffer.
    /// </summary>
    private static readonly Guid IidBufferByteAccess = new("905a0fef-bc53-11df-8c49-001e4fc686da");

    /// <summary>
    /// The buffer's own bytes. The pointer stays valid while the buffer lives; the caller keeps
    /// the buffer.
    /// </summary>
    public static unsafe byte* PointerOf(Windows.Storage.Streams.Buffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        IntPtr unknown = ((IWinRTObject)buffer).NativeObject.ThisPtr;
        Guid iid = IidBufferByteAccess;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, in iid, out IntPtr access));
        try
        {
            // IBufferByteAccess::Buffer(byte**) is the first method after IUnknown's three.
            var getBuffer = (delegate* unmanaged[Stdcall]<IntPtr, byte**, int>)(*(void***)access)[3];
            byte* pointer;
            Marshal.ThrowExceptionForHR(getBuffer(access, &pointer));
            return pointer;
        }
        finally
        {
            Marshal.Release(access);
        }
    }
}
