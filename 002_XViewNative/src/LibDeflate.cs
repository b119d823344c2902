using System.Reflection;
using System.Runtime.InteropServices;

namespace XView.Native
{
    /// <summary>
    /// libdeflate's one-shot decompressors and CRC-32. The library is optional: when it cannot be
    /// loaded the first call throws DllNotFoundException and callers take the managed path.
    /// </summary>
    public static partial class LibDeflate
    {
        private const string Library = "libdeflate";

        static LibDeflate()
        {
            // Some Linux systems ship only the versioned name (libdeflate.so.0).
            NativeLibrary.SetDllImportResolver(typeof(LibDeflate).Assembly, Resolve);
        }

        private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (name != Library)
            {
                return nint.Zero;
            }

            if (NativeLibrary.TryLoad(name, assembly, searchPath, out nint handle) ||
                (OperatingSystem.IsLinux() && NativeLibrary.TryLoad("libdeflate.so.0", out handle)))
            {
                return handle;
            }

            return nint.Zero;
        }

        [LibraryImport(Library, EntryPoint = "libdeflate_alloc_decompressor")]
        public static partial nint AllocateDecompressor();

        [LibraryImport(Library, EntryPoint = "libdeflate_free_decompressor")]
        public static partial void FreeDecompressor(nint decompressor);

        /// <summary>Raw Deflate. Returns 0 on success, 1 on bad data, 2 when the output is short, 3 when it has room left.</summary>
        [LibraryImport(Library, EntryPoint = "libdeflate_deflate_decompress")]
        public static partial int DeflateDecompress(
            nint decompressor, ref byte input, nuint inputLength, ref byte output, nuint outputCapacity, out nuint written);

        /// <summary>zlib-wrapped Deflate, with the same return codes.</summary>
        [LibraryImport(Library, EntryPoint = "libdeflate_zlib_decompress")]
        public static partial int ZlibDecompress(
            nint decompressor, ref byte input, nuint inputLength, ref byte output, nuint outputCapacity, out nuint written);

        [LibraryImport(Library, EntryPoint = "libdeflate_crc32")]
        public static partial uint Crc32(uint crc, ref byte data, nuint length);
    }
}
