using System.IO;
using OmniBackup.Core.Backup;
using OmniBackup.Core.Configuration;
using OmniBackup.Core.Logging;
using OmniBackup.Core.Partitioning;

namespace OmniBackup.App;

/// <summary>The services the screens share, built once at start.</summary>
public sealed class AppHost
{
    private readonly SettingsService _settingsService = new();

    public AppHost()
    {
        Settings = _settingsService.Load();
        try { Jobs = _settingsService.LoadJobs(); }
        catch (InvalidDataException ex)
        {
            // The unreadable file is kept: this session's jobs are not saved over it.
            JobsError = ex.Message;
            Jobs = new();
        }
        // The status report reads the newest *.log in this folder.
        Logger = new FileLogger(Path.Combine(Settings.LogDirectory, $"omnibackup-{DateTime.Now:yyyyMMdd}.log"));
        FileEngine = new FileBackupEngine(Logger);
    }

    public FileLogger Logger { get; }
    public AppSettings Settings { get; }
    public List<BackupJob> Jobs { get; }
    /// <summary>Why the stored jobs could not be loaded; null when they were.</summary>
    public string? JobsError { get; }
    public BackupCatalog Catalog { get; } = new();
    public FileBackupEngine FileEngine { get; }
    public PartitionService Partitions { get; } = new();

    public event Action<BackupJob, BackupResult>? BackupCompleted;

    public void PersistSettings() => _settingsService.Save(Settings);
    public void PersistJobs()
    {
        if (JobsError is null) _settingsService.SaveJobs(Jobs);
    }
    public void RaiseBackupCompleted(BackupJob job, BackupResult result) => BackupCompleted?.Invoke(job, result);
}
