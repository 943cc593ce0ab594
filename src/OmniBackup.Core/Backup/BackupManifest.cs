namespace OmniBackup.Core.Backup;

/// <summary>
/// 백업 세트의 무결성 검증용 매니페스트.
/// 암호화되지 않은 별도 JSON 파일로 저장 — .obk 암호화 여부와 무관하게 항상 읽기/검증 가능.
/// </summary>
public sealed class BackupManifest
{
    /// <summary>매니페스트 포맷 버전</summary>
    public string FormatVersion { get; init; } = "1.0";
    /// <summary>
    /// A new SetId is generated per manifest unless deserialization supplies one; BackupCatalog
    /// relies on it being unique within a folder.
    /// </summary>
    public Guid SetId { get; init; } = Guid.NewGuid();
    public Guid JobId { get; init; }
    /// <summary>증분/차등인 경우 비교 기준이 된 이전 세트</summary>
    public Guid? ParentSetId { get; init; }
    public BackupType Type { get; init; }
    public BackupCompression Compression { get; init; }
    /// <summary>
    /// Defaults to UTC now at construction; the catalog sorts sets by this value.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Machine and OS are captured when the manifest object is created, not when it is read back.
    /// </summary>
    public string MachineName { get; init; } = Environment.MachineName;
    public string OsVersion { get; init; } = Environment.OSVersion.ToString();
    public bool Encrypted { get; init; }
    /// <summary>백업된 원본 바이트 합계.</summary>
    public long TotalBytes { get; set; }
    public int FileCount { get; set; }
    /// <summary>검증 결과 — 검증 전까지 null (미검증)</summary>
    public bool? Verified { get; set; }
    public DateTimeOffset? VerifiedAt { get; set; }
    public List<FileEntry> Files { get; set; } = new();
}

public sealed class FileEntry
{
    public string RelativePath { get; init; } = string.Empty;
    public string SourceRoot { get; init; } = string.Empty;
    public long Size { get; init; }
    public DateTimeOffset LastWriteTime { get; init; }
    /// <summary>
    /// Sha256 is empty until set.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;
    public FileEntryStatus Status { get; init; }
    public string? ArchivePath { get; init; }
}
