/*
 * Wraps kernel32 CreateFileW and DeviceIoControl for raw disk devices: Open returns a handle the
 * caller owns and must dispose, throwing Win32Exception when it is invalid, and Query fills a
 * fixed-size output buffer whose fields GetDiskLength and GetSectorSize read.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace OmniBackup.Core.Storage;

/// <summary>
/// Raw access to a \\.\PhysicalDriveN device through kernel32 (Windows only).
/// </summary>
[SupportedOSPlatform("windows")]
public static class DiskAccess
{
    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ = 0x1;
    private const uint FILE_SHARE_WRITE = 0x2;
    private const uint OPEN_EXISTING = 3;
    private const uint IOCTL_DISK_GET_DRIVE_GEOMETRY = 0x00070000;
    private const uint IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the failing call's error code.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, nint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    /// <summary>
    /// Internal so other types in the assembly, such as NvmeSmartReader, can send their own control
    /// codes on these handles.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, byte[]? lpInBuffer, int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, nint lpOverlapped);

    public static SafeFileHandle OpenRead(string devicePath) => Open(devicePath, GENERIC_READ);

    /// <summary>Opens the device for writing the sectors of an image back.</summary>
    public static SafeFileHandle OpenWrite(string devicePath) => Open(devicePath, GENERIC_READ | GENERIC_WRITE);

    /// <summary>GET_LENGTH_INFO: the disk's size in bytes.</summary>
    public static long GetDiskLength(SafeFileHandle handle) => BitConverter.ToInt64(Query(handle, IOCTL_DISK_GET_LENGTH_INFO, 8), 0);

    /// <summary>DISK_GEOMETRY.BytesPerSector sits after Cylinders (8), MediaType (4), TracksPerCylinder and SectorsPerTrack (4 each).</summary>
    public static int GetSectorSize(SafeFileHandle handle) => BitConverter.ToInt32(Query(handle, IOCTL_DISK_GET_DRIVE_GEOMETRY, 24), 20);

    private static SafeFileHandle Open(string devicePath, uint access)
    {
        // Both share flags let other handles keep the device open; OPEN_EXISTING never creates
        // anything, and no flags or template are passed.
        var handle = CreateFileW(devicePath, access, FILE_SHARE_READ | FILE_SHARE_WRITE, nint.Zero, OPEN_EXISTING, 0, nint.Zero);
        if (handle.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot open '{devicePath}'.");
        return handle;
    }

    private static byte[] Query(SafeFileHandle handle, uint ioctl, int size)
    {
        var buffer = new byte[size];
        // No input buffer is sent and the returned byte count is ignored, so size must cover the
        // fields read afterwards, e.g. 8 bytes for the Int64 length.
        if (!DeviceIoControl(handle, ioctl, null, 0, buffer, size, out _, nint.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return buffer;
    }
}
