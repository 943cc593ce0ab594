using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace OmniBackup.Core.Destinations;

/// <summary>
/// Windows-only: establish an SMB/NT session via WNetAddConnection2 so a UNC path can be
/// accessed with explicit credentials.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SmbHelper
{
    private const int RESOURCETYPE_DISK = 0x00000001;
    private const int CONNECT_TEMPORARY = 0x00000004;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpLocalName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpRemoteName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpComment;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WNetAddConnection2W(ref NETRESOURCE lpNetResource, string lpPassword, string? lpUserName, uint dwFlags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WNetCancelConnection2W([MarshalAs(UnmanagedType.LPWStr)] string lpName, uint dwFlags, bool fForce);

    /// <summary>
    /// Make the UNC path accessible with the supplied credentials. Caller must dispose to release.
    /// </summary>
    public static IDisposable Connect(string uncPath, string? user, string? password)
    {
        // Without both user and password no session is made and the current login is used; the
        // no-op handle keeps callers' using blocks uniform.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
            return NullDisposable.Instance;
        // Connects to the share root only, since WNetAddConnection2 takes a server\share name, not
        // a deeper path.
        var share = ExtractShare(uncPath);
        var nr = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = share };
        // CONNECT_TEMPORARY keeps the connection out of the saved user profile.
        var rc = WNetAddConnection2W(ref nr, password!, user, CONNECT_TEMPORARY);
        // On 1219 an existing session to the server is used with its own credentials; it was made
        // elsewhere, so the returned handle leaves it open.
        if (rc != 0 && rc != 1219) // 1219 = ERROR_SESSION_CREDENTIAL_CONFLICT (already connected)
            throw new InvalidOperationException($"WNetAddConnection2 failed (error {rc}) for '{share}'.");
        return rc == 1219 ? NullDisposable.Instance : new SmbConnection(share);
    }

    private static string ExtractShare(string uncPath)
    {
        if (!uncPath.StartsWith(@"\\")) return uncPath;
        // \\server\share\... → \\server\share
        var serverEnd = uncPath.IndexOf('\\', 2);
        if (serverEnd < 0) return uncPath;
        var shareEnd = uncPath.IndexOf('\\', serverEnd + 1);
        if (shareEnd >= 0) return uncPath[..shareEnd];
        return uncPath;
    }

    private sealed class SmbConnection : IDisposable
    {
        private readonly string _share;
        private bool _disposed;

        public SmbConnection(string share) { _share = share; }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Not forced, so the cancel fails silently while files are open on the share; the
            // return code is ignored.
            WNetCancelConnection2W(_share, 0, false);
        }
    }

    private sealed class NullDisposable : IDisposable
    {
        public static readonly NullDisposable Instance = new();
        public void Dispose() { }
    }
}
