namespace OmniBackup.Core.Migration;

/// <summary>
/// One progress report of DataMigrationEngine, with the texts the migration screen shows.
/// </summary>
public sealed record CopyProgress(
    long FilesDone, long FilesTotal,
    long BytesDone, long BytesTotal,
    double BytesPerSecond, string CurrentFile,
    long FilesFailed, long FilesSkipped)
{
    public double PercentFiles => FilesTotal > 0 ? Math.Min(100.0, FilesDone * 100.0 / FilesTotal) : 0;
    public double PercentBytes => BytesTotal > 0 ? Math.Min(100.0, BytesDone * 100.0 / BytesTotal) : 0;

    /// <summary>For example 1.5 MB/s; "—" until a speed is known.</summary>
    public string SpeedText => BytesPerSecond <= 0 ? "—"
        : BytesPerSecond < 1024 * 1024 ? $"{BytesPerSecond / 1024:F1} KB/s"
        : $"{BytesPerSecond / (1024 * 1024):F1} MB/s";

    /// <summary>Remaining bytes at the current speed as h:mm:ss; "—" until a speed is known.</summary>
    public string EtaText => BytesPerSecond <= 0 ? "—"
        : TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0, BytesTotal - BytesDone) / BytesPerSecond)).ToString(@"h\:mm\:ss");
}
