namespace OmniBackup.Core.Partitioning;

/// <summary>One physical disk as the status report lists it.</summary>
public sealed class PhysicalDiskSummary
{
    public int Number { get; init; }
    public string Model { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public PartitionStyle Style { get; init; } = PartitionStyle.Unknown;
    public DiskHealthStatus Health { get; init; }
    public string BusType { get; init; } = string.Empty;
}
