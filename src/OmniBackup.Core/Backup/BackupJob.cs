using System.Text.Json.Serialization;
using OmniBackup.Core.Compression;

namespace OmniBackup.Core.Backup;

/// <summary>
/// 백업 작업 정의. 작업(Job)은 여러 세트(BackupSetSummary)를 생성한다.
/// </summary>
public sealed class BackupJob
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "Untitled Backup";
    public BackupType Type { get; set; } = BackupType.FileLevel;
    /// <summary>
    /// This enum is separate from Compression; both are kept on the job.
    /// </summary>
    public CompressionAlgorithm CompressionAlgorithm { get; set; }
    public BackupCompression Compression { get; set; } = BackupCompression.Optimal;
    public List<string> Sources { get; set; } = new();
    public List<string> ExcludePatterns { get; set; } = new();
    public FileFilterMode ExcludeMode { get; set; }
    public List<string> Tags { get; set; } = new();
    public string DestinationPath { get; set; } = string.Empty;
    public string? CloudDestinationId { get; set; }
    public RetentionPolicy Retention { get; set; } = new();
    public bool EncryptionEnabled { get; set; }
    /// <summary>
    /// Only a hash is stored; the plain password lives in RuntimePassword, which JsonIgnore keeps
    /// out of saved job files.
    /// </summary>
    public string? EncryptionPasswordHash { get; set; }
    [JsonIgnore]
    public string? RuntimePassword { get; set; }
    public string ArchiveNameTemplate { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastRunAt { get; set; }
    public BackupStatus LastStatus { get; set; }
    /// <summary>백업 전 VSS(Volume Shadow Copy) 사용 여부.</summary>
    public bool UseVolumeShadowCopy { get; set; }
    /// <summary>백업 후 무결성 검증 자동 수행 여부.</summary>
    public bool VerifyAfterBackup { get; set; }
    /// <summary>N일마다 자동 검증 (0 = 비활성).</summary>
    public int VerifyEveryDays { get; set; }
    /// <summary>마지막 자동 검증 시각.</summary>
    public DateTimeOffset? LastVerifiedAt { get; set; }
    /// <summary>백업 성공 후 자동 동작 (None / Shutdown / Hibernate).</summary>
    public PostBackupAction PostBackupAction { get; set; }
    /// <summary>백업 시작 전 실행 스크립트(.bat/.ps1). 비우면 생략.</summary>
    public string? PreBackupScript { get; set; }
    /// <summary>백업 완료 후 실행 스크립트(.bat/.ps1).</summary>
    public string? PostBackupScript { get; set; }
    /// <summary>다른 백업 작업이 완료된 후 실행(null = 독립).</summary>
    public Guid? RunAfterJobId { get; set; }
    /// <summary>잘라 보관(분할) 사이즈(바이트). 0 = 분할 없음(단일 파일).</summary>
    public long SplitSizeBytes { get; set; }
    /// <summary>
    /// Null means the job has no schedule.
    /// </summary>
    public ScheduleDescriptor? Schedule { get; set; }
}

public sealed class RetentionPolicy
{
    /// <summary>전체 보관 용량 상한(바이트)</summary>
    public long? MaxTotalSizeBytes { get; set; }
    /// <summary>
    /// Defaults: keep the last 5 sets plus 7 daily, 4 weekly and 12 monthly.
    /// </summary>
    public int KeepLastN { get; set; } = 5;
    public int KeepDailyDays { get; set; } = 7;
    public int KeepWeeklyWeeks { get; set; } = 4;
    public int KeepMonthlyMonths { get; set; } = 12;
    public bool AutoApply { get; set; } = true;
}

public sealed class ScheduleDescriptor
{
    public ScheduleFrequency Frequency { get; set; } = ScheduleFrequency.Daily;
    /// <summary>
    /// Defaults to daily at 02:00; DaysOfWeek is empty by default.
    /// </summary>
    public TimeOnly TimeOfDay { get; set; } = new(2, 0);
    public DayOfWeek[] DaysOfWeek { get; set; } = Array.Empty<DayOfWeek>();
    public bool RunAtSystemIdle { get; set; }
    public bool SmartScheduling { get; set; }
}
