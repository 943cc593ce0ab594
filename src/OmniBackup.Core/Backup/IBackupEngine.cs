/*
 * Contract for backup engines: a caller checks Supports for a job's type, then runs or restores it
 * with optional progress and cancellation, and gets back a BackupResult.
 */
namespace OmniBackup.Core.Backup;

public interface IBackupEngine
{
    string EngineName { get; }
    bool Supports(BackupType type);
    Task<BackupResult> RunAsync(BackupJob job, IProgress<BackupProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<BackupResult> RestoreAsync(string archivePath, string restoreTargetRoot, string? encryptionPassword = null, IProgress<BackupProgress>? progress = null, CancellationToken cancellationToken = default);
}
