namespace OmniBackup.Core.Partitioning;

/// <summary>
/// One health reading of a drive. Readings the drive does not report stay null.
/// </summary>
public sealed class SmartHistoryEntry
{
    public string DriveModel { get; set; } = string.Empty;
    public string DevicePath { get; set; } = string.Empty;
    public List<string> LogicalDrives { get; set; } = new();
    public bool? IsDramLess { get; set; }
    public ulong DriveBufferSizeBytes { get; set; }
    public bool? PredictedFailure { get; set; }
    public double? TemperatureC { get; set; }
    public int? HealthPercent { get; set; }
    public ulong? PowerOnHours { get; set; }
    public ulong? PowerCycles { get; set; }
    public ulong? DataWrittenBytes { get; set; }
    public ulong? DataReadBytes { get; set; }
    public ulong? ReallocatedSectors { get; set; }
    public ulong? PendingSectors { get; set; }
}
