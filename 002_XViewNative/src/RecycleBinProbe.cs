using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace XView.Native;

/// <summary>
/// What the Recycle Bin of a file's volume holds and allows. Never throws: off Windows, or for a
/// path it cannot resolve, the answer is <see cref="RecycleBinVolume.Unknown"/>.
/// </summary>
public static partial class RecycleBinProbe
{
    /// <summary>Per-volume bin settings, one key per volume GUID, as the shell's own properties page writes them.</summary>
    private const string VolumeSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\";

    private const int MaxPath = 1024;

    public static RecycleBinVolume Probe(string path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(path))
        {
            return RecycleBinVolume.Unknown;
        }

        try
        {
            return ProbeWindows(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException
            or UnauthorizedAccessException or System.Security.SecurityException or DllNotFoundException or EntryPointNotFoundException)
        {
            return RecycleBinVolume.Unknown;
        }
    }

    [SupportedOSPlatform("windows")]
    private static unsafe RecycleBinVolume ProbeWindows(string fullPath)
    {
        char* buffer = stackalloc char[MaxPath];
        // The mount point rather than the path root, so a volume mounted in a folder is asked
        // about itself.
        string root = GetVolumePathNameW(fullPath, buffer, MaxPath)
            ? new string(buffer)
            : Path.GetPathRoot(fullPath) ?? fullPath;

        var info = new QueryInfo { Size = (uint)sizeof(QueryInfo) };
        // The shell refuses the query for a volume it gives no bin (network, removable, RAM disk).
        if (SHQueryRecycleBinW(root, ref info) < 0)
        {
            return new RecycleBinVolume(0L, 0L, false, VolumeRecycles: false);
        }

        long maxCapacity = 0L;
        bool disabled = false;
        if (GetVolumeNameForVolumeMountPointW(root, buffer, MaxPath))
        {
            // "\\?\Volume{guid}\" names the settings key by its {guid}.
            string volume = new(buffer);
            int open = volume.IndexOf('{');
            int close = volume.IndexOf('}');
            if (open >= 0 && close > open)
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(VolumeSettingsKey + volume[open..(close + 1)]);
                // MaxCapacity is in megabytes; NukeOnDelete is "don't move files to the Recycle Bin".
                if (key?.GetValue("MaxCapacity") is int megabytes)
                {
                    maxCapacity = (long)(uint)megabytes << 20;
                }
                disabled = key?.GetValue("NukeOnDelete") is int nuke && nuke != 0;
            }
        }

        return new RecycleBinVolume(maxCapacity, info.SizeBytes, disabled, VolumeRecycles: true);
    }

    [LibraryImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int SHQueryRecycleBinW(string rootPath, ref QueryInfo info);

    [LibraryImport("kernel32.dll", EntryPoint = "GetVolumePathNameW", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetVolumePathNameW(string fileName, char* volumePathName, uint length);

    [LibraryImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPointW", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetVolumeNameForVolumeMountPointW(string mountPoint, char* volumeName, uint length);

    /// <summary>
    /// SHQUERYRBINFO. 64-bit Windows lays it out naturally (24 bytes), which is what this
    /// sequential layout gives.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct QueryInfo
    {
        public uint Size;
        public long SizeBytes;
        public long ItemCount;
    }
}
