/*
 * Immutable progress snapshot whose percentage is either supplied explicitly or derived from the
 * byte counts.
 */
namespace OmniBackup.Core.Backup;

public sealed class BackupProgress
{
    public long BytesProcessed { get; init; }
    public long TotalBytes { get; init; }
    public int FilesProcessed { get; init; }
    public int TotalFiles { get; init; }
    public string CurrentFile { get; init; } = string.Empty;
    private double? _percentComplete;
    public double PercentComplete
    {
        // Without an explicit value, 250 of 1000 bytes gives 25, an overshoot is capped at 100,
        // and a zero total gives 0.
        get => _percentComplete ?? (TotalBytes > 0 ? Math.Min(100.0, (double)BytesProcessed * 100 / TotalBytes) : 0);
        init => _percentComplete = value;
    }
    public string? Stage { get; init; }
}
