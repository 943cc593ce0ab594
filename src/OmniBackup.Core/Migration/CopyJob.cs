namespace OmniBackup.Core.Migration;

/// <summary>
/// One copy, sync or merge run of DataMigrationEngine.
/// </summary>
public sealed class CopyJob
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string SourcePath { get; set; } = string.Empty;
    public string DestinationPath { get; set; } = string.Empty;
    public ConflictRule ConflictRule { get; set; }
    public HashAlgorithmType VerifyHash { get; set; }
    public PostTaskAction PostTaskAction { get; set; }
    /// <summary>WriteThrough copy with the destination pre-sized.</summary>
    public bool UseDirectIo { get; set; }
    public bool UseVss { get; set; }
    /// <summary>Files whose content already exists on the destination volume become hard links.</summary>
    public bool EnableDedup { get; set; }
    public bool AntiFragmentation { get; set; }
    /// <summary>Extra attempts after a failed copy.</summary>
    public int RetryCount { get; set; } = 3;
    /// <summary>0 = detect from the source drive.</summary>
    public int BufferSizeMb { get; set; }
    public MergeMode MergeMode { get; set; }
    public string MergeFolderName { get; set; } = "Merged";
    public SyncMode SyncMode { get; set; }
    public bool ByteLevelCompare { get; set; }
}
