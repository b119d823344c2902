/*
 * Deletes a path through the shell's file operation call, permanently or to the recycle bin, with
 * no dialogs. The path is copied to unmanaged memory, passed in a sequential parameter block and
 * freed afterwards; the call's status and abort flag go back to the caller.
 */
using System.Runtime.InteropServices;

namespace XView.Native
{
    public static partial class ShellFileOperation
    {
        private const uint DeleteOperation = 0x0003;

        private const ushort AllowUndo = 0x0040;
        private const ushort Silent = 0x0004;
        private const ushort NoConfirmation = 0x0010;
        private const ushort NoErrorUi = 0x0400;
        private const ushort WantNukeWarning = 0x4000;

        public static int Delete(string path, bool sendToRecycleBin, out bool canceled)
        {
            ArgumentException.ThrowIfNullOrEmpty(path);

            // StringToHGlobalUni adds one terminator; the appended '\0' gives the second, which
            // ends the path list.
            var from = Marshal.StringToHGlobalUni(path + '\0');

            try
            {
                // These flags suppress progress, confirmation and error dialogs in both modes.
                ushort flags = (ushort)(Silent | NoConfirmation | NoErrorUi);

                if (sendToRecycleBin)
                {
                    // Allowing undo sends the delete to the recycle bin; the nuke-warning flag
                    // asks for a warning when an item would be deleted permanently instead.
                    flags |= (ushort)(AllowUndo | WantNukeWarning);
                }

                var operation = new Parameters
                {
                    Function = DeleteOperation,
                    From = from,
                    Flags = flags,
                };

                int result = SHFileOperationW(ref operation);

                // A nonzero abort field means the operation was cancelled; this is reported apart
                // from the returned code.
                canceled = operation.AnyOperationsAborted != 0;

                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(from);
            }
        }

        [LibraryImport("shell32.dll", EntryPoint = "SHFileOperationW")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static partial int SHFileOperationW(ref Parameters operation);

        [StructLayout(LayoutKind.Sequential)]
        private struct Parameters
        {
            public nint Window;
            public uint Function;
            public nint From;
            public nint To;
            public ushort Flags;
            public int AnyOperationsAborted;
            public nint NameMappings;
            public nint ProgressTitle;
        }
    }
}
