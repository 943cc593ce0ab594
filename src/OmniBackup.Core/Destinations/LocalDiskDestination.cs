/*
 * Wraps a folder path as a backup destination: it classifies the path by its form and drive type,
 * reports the free space of its volume and checks that it can be written. Identifier and
 * DisplayName both return the path exactly as given.
 */
using System.IO;

namespace OmniBackup.Core.Destinations;

public sealed class LocalDiskDestination : IBackupDestination
{
    public LocalDiskDestination(string path)
    {
        Path = path ?? throw new ArgumentNullException(nameof(path));
        Identifier = path;
    }

    public string Path { get; }

    public string DisplayName => Path;
    public string Identifier { get; }

    public BackupDestinationKind Kind
    {
        get
        {
            // Heuristic: UNC path → NetworkShare; removable drive letters → ExternalUsb; else LocalDisk
            if (string.IsNullOrEmpty(Path)) return BackupDestinationKind.LocalDisk;
            // A path starting with two backslashes counts as a network share before any drive
            // lookup.
            if (Path.StartsWith(@"\\")) return BackupDestinationKind.NetworkShare;
            try
            {
                var root = System.IO.Path.GetPathRoot(Path);
                if (string.IsNullOrEmpty(root)) return BackupDestinationKind.LocalDisk;
                var drive = new DriveInfo(root);
                return drive.DriveType == DriveType.Removable
                    ? BackupDestinationKind.ExternalUsb
                    : BackupDestinationKind.LocalDisk;
            }
            catch { return BackupDestinationKind.LocalDisk; }
        }
    }

    public Task<long> GetAvailableBytesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var root = System.IO.Path.GetPathRoot(Path);
            // A relative path such as backups has an empty root, so 0 is reported. Any exception
            // from DriveInfo also gives 0 instead of throwing.
            if (string.IsNullOrEmpty(root)) return Task.FromResult(0L);
            var drive = new DriveInfo(root);
            return Task.FromResult(drive.AvailableFreeSpace);
        }
        catch { return Task.FromResult(0L); }
    }

    public Task EnsureWritableAsync(CancellationToken cancellationToken = default)
    {
        // The method is not async, so a failure to create the folder or write the probe throws
        // from the call itself, not through the returned task.
        Directory.CreateDirectory(Path);
        // Probe by writing and removing a tiny temp file
        var probe = System.IO.Path.Combine(Path, $".obk-probe-{Guid.NewGuid():N}");
        File.WriteAllText(probe, "probe");
        File.Delete(probe);
        return Task.CompletedTask;
    }
}
