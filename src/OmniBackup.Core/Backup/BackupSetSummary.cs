/*
 * Read-only view of one backup set as listed by the catalog, with alias properties and display
 * helpers.
 */
namespace OmniBackup.Core.Backup;

/// <summary>카탈로그에 표시되는 백업 세트 요약</summary>
public sealed class BackupSetSummary
{
    public Guid SetId { get; init; }
    public Guid? ParentSetId { get; init; }
    public Guid JobId { get; init; }
    public BackupType Type { get; init; }
    /// <summary>
    /// BackupType, SizeBytes and FilesCount return Type, TotalBytes and FileCount unchanged.
    /// </summary>
    public BackupType BackupType => Type;
    public DateTimeOffset CreatedAt { get; init; }
    public int FileCount { get; init; }
    public long TotalBytes { get; init; }
    public bool Encrypted { get; init; }
    public BackupCompression Compression { get; init; }
    public long SizeBytes => TotalBytes;
    public int FilesCount => FileCount;
    /// <summary>
    /// True only for Incremental and Differential sets.
    /// </summary>
    public bool IsIncrementalOrDifferential => Type is BackupType.Incremental or BackupType.Differential;
    /// <summary>
    /// Shows CreatedAt in local time to the minute, followed by the type in parentheses.
    /// </summary>
    public string Display => $"{CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm} ({Type})";
    public string ManifestPath { get; init; } = string.Empty;
    public string ArchivePath { get; init; } = string.Empty;
}
