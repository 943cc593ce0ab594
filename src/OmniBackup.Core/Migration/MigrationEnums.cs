/*
 * Fixed integer option values for migration tasks, covering conflict handling, hash choice, merge
 * and sync modes, and the action after a task.
 */
namespace OmniBackup.Core.Migration;

public enum ConflictRule
{
    OverwriteAlways = 0,
    OverwriteIfOlder = 1,
    OverwriteIfDifferentSize = 2,
    AutoRename = 3,
    Skip = 4,
}

public enum HashAlgorithmType
{
    None = 0,
    CRC32 = 1,
    MD5 = 2,
    SHA1 = 3,
    SHA256 = 4,
    Xxh3 = 5,
}

public enum MergeMode
{
    FolderMerge = 0,
    RootMerge = 1,
}

public enum PostTaskAction
{
    None = 0,
    Shutdown = 1,
    Hibernate = 2,
    Sleep = 3,
    SaveLog = 4,
}

public enum SyncMode
{
    SourceToTarget = 0,
    Mirror = 1,
    TwoWay = 2,
}
