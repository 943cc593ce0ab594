/*
 * Declares the integer-backed option and state values used to configure and track backup jobs,
 * schedules, file filters and post-backup actions; every member has an explicit number.
 */
namespace OmniBackup.Core.Backup;

public enum BackupCompression
{
    None = 0,
    Fastest = 1,
    Optimal = 2,
    SmallestSize = 3,
}

public enum BackupStatus
{
    Pending = 0,
    Running = 1,
    Paused = 2,
    Succeeded = 3,
    Failed = 4,
    Cancelled = 5,
}

public enum BackupType
{
    Full = 0,
    Incremental = 1,
    Differential = 2,
    FileLevel = 3,
    DiskImage = 4,
    DiskClone = 5,
    ChunkedDedup = 6,
}

public enum FileEntryStatus
{
    Added = 0,
    Modified = 1,
    Unchanged = 2,
    Deleted = 3,
}

public enum FileFilterMode
{
    /// <summary>
    /// FileFilter.ShouldExclude switches on these: Substring matches anywhere in the path, Glob
    /// must match the whole path, and Regex matches anywhere in it.
    /// </summary>
    Substring = 0,
    Glob = 1,
    Regex = 2,
}

public enum PostBackupAction
{
    None = 0,
    Shutdown = 1,
    Hibernate = 2,
    Restart = 3,
    Sleep = 4,
}

public enum ScheduleFrequency
{
    Manual = 0,
    Hourly = 1,
    Daily = 2,
    Weekly = 3,
    Monthly = 4,
    OnSystemIdle = 5,
}
