using System.Runtime.InteropServices;

namespace XView.Render.Backend.Win2D;

/// <summary>
/// IMemoryBufferByteAccess uses a stable documented COM identifier.
/// </summary>
internal static class BufferByteAccess
{
    /// <summary>
    /// Interface identifier used to query the byte-access interface on a memory buffer reference.
    /// </summary>
    private static readonly Guid IidBufferByteAccess = new("905a0fef-bc53-11df-8c49-001e4fc686da");
}
