/*
 * Immutable outcome of one backup run, with factory helpers for the failed and cancelled cases.
 */
namespace OmniBackup.Core.Backup;

public sealed class BackupResult
{
    public BackupStatus Status { get; init; }
    public Guid JobId { get; init; }
    public Guid? SetId { get; init; }
    public string? ArchivePath { get; init; }
    public string? ManifestPath { get; init; }
    public long BytesProcessed { get; init; }
    public int FilesProcessed { get; init; }
    public int FilesSkipped { get; init; }
    public TimeSpan Duration { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Error carries the exception itself, and Failure leaves it null.
    /// </summary>
    public Exception? Error { get; init; }

    /// <summary>
    /// Only Status and ErrorMessage are set: JobId stays Guid.Empty, SetId and the paths stay null,
    /// and the counts and Duration stay zero.
    /// </summary>
    public static BackupResult Failure(string message) => new()
    {
        Status = BackupStatus.Failed,
        ErrorMessage = message
    };

    /// <summary>User-cancelled run.</summary>
    public static BackupResult Cancellation() => new()
    {
        Status = BackupStatus.Cancelled
    };
}
