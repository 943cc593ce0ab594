/*
 * Integer-backed disk descriptors: finding severity rising from Info to Critical, health rising
 * from Good to Bad after Unknown, plus file system format and partition style.
 */
namespace OmniBackup.Core.Partitioning;

public enum DiskFindingSeverity
{
    Info = 0,
    Warning = 1,
    Critical = 2,
}

public enum DiskHealthStatus
{
    Unknown = 0,
    Good = 1,
    Caution = 2,
    Bad = 3,
}

public enum FileSystemFormat
{
    Ntfs = 0,
    Fat32 = 1,
    ExFat = 2,
    ReFs = 3,
    Unformatted = 4,
}

public enum PartitionStyle
{
    Mbr = 0,
    Gpt = 1,
    Raw = 2,
    Unknown = 3,
}
