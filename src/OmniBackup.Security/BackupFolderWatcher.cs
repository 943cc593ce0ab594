/*
 * Watches a folder tree for file creations, renames and deletions and raises
 * SuspiciousActivityDetected in two cases. One is an event whose path ends in an extension from a
 * fixed list. The other is more than 100 events arriving within a sliding 60-second window. Each
 * callback checks the extension first and returns on a match, so those events never count toward
 * the volume window. All other events share one timestamp queue guarded by a lock, and the alert
 * is raised after the lock is released.
 */
using System.IO;
using System.Runtime.Versioning;
using OmniBackup.Core.Logging;

namespace OmniBackup.Security;

/// <summary>
/// Live watcher that detects likely ransomware activity against a protected folder.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BackupFolderWatcher : IDisposable
{
    private readonly FileSystemWatcher _watcher;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Timestamps of events that passed the extension check, oldest at the front; after each
    /// callback only entries from the last 60 seconds remain.
    /// </summary>
    private readonly Queue<DateTimeOffset> _events = new();
    private readonly Lock _gate = new();

    private static readonly HashSet<string> SuspiciousExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".locky", ".wcry", ".wncry", ".wncryt", ".crypt", ".crypted", ".crypto",
        ".cerber", ".zepto", ".aaa", ".abc", ".xxx", ".ttt", ".micro", ".encrypted",
        ".pay", ".enc", ".vault", ".ezz", ".exx", ".zzz", ".lechiffre"
    };

    public BackupFolderWatcher(string path, IAppLogger logger)
    {
        _logger = logger;
        // Creates the folder if it is absent, because FileSystemWatcher rejects a path that does
        // not exist.
        Directory.CreateDirectory(path);
        _watcher = new FileSystemWatcher(path)
        {
            IncludeSubdirectories = true,
            EnableRaisingEvents = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        _watcher.Created += OnEvent;
        _watcher.Renamed += OnEvent;
        _watcher.Deleted += OnEvent;
    }

    public event EventHandler<SuspiciousActivityEventArgs>? SuspiciousActivityDetected;

    private void OnEvent(object sender, FileSystemEventArgs e)
    {
        // For a rename this is the new path, so renaming a file to report.LOCKY matches ".locky"
        // through the case-insensitive set.
        var ext = Path.GetExtension(e.FullPath);
        if (SuspiciousExtensions.Contains(ext))
        {
            _logger.Warn($"Shield: suspicious extension '{ext}' in '{e.FullPath}'.");
            SuspiciousActivityDetected?.Invoke(this, new SuspiciousActivityEventArgs(SuspiciousActivityKind.RansomwareExtension, e.FullPath));
            return;
        }

        // Track burst of writes
        int count;
        // Watcher callbacks can run concurrently on thread-pool threads, so the queue is only
        // touched under this lock.
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            _events.Enqueue(now);
            // Drops entries older than 60 seconds; an entry exactly 60 seconds old stays because
            // the comparison is strict.
            while (_events.Count > 0 && (now - _events.Peek()).TotalSeconds > 60)
                _events.Dequeue();

            count = _events.Count;
        }

        // With 100 events already in the window, the 101st makes count 101 and alerts; every later
        // event while the window stays above 100 alerts again.
        if (count > 100)
        {
            _logger.Warn($"Shield: high-volume file activity ({count} events/60s) at '{e.FullPath}'.");
            SuspiciousActivityDetected?.Invoke(this, new SuspiciousActivityEventArgs(SuspiciousActivityKind.HighVolumeActivity, e.FullPath));
        }
    }

    public void Dispose() => _watcher.Dispose();
}

public sealed class SuspiciousActivityEventArgs : EventArgs
{
    public SuspiciousActivityEventArgs(SuspiciousActivityKind kind, string path)
    {
        Kind = kind;
        Path = path;
    }

    public SuspiciousActivityKind Kind { get; }
    public string Path { get; }
}

public enum SuspiciousActivityKind
{
    HighVolumeActivity,
    RansomwareExtension
}
