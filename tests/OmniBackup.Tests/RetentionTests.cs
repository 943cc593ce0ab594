/*
 * Tests RetentionService pruning against sets written straight into a job's destination folder,
 * plus one end-to-end run through FileBackupEngine. AddSet writes the manifest, archive and
 * integrity sidecar files under the same "set-{id}" prefix, and Remaining reads back which sets
 * the catalog still sees. Each test fixes the retention rules, calls Apply, and compares the
 * surviving set IDs. Later steps in a test reuse the files left by earlier ones.
 */
using System.Text.Json;
using OmniBackup.Core.Backup;
using OmniBackup.Core.Retention;

namespace OmniBackup.Tests;

public class RetentionTests
{
    /// <summary>Writes a manifest and an archive of the given size as FileBackupEngine names them.</summary>
    private static BackupManifest AddSet(TempDir tmp, BackupJob job, DateTimeOffset createdAt, Guid? parent = null, int archiveBytes = 10)
    {
        // A set with no parent is written as Full, and one with a parent as Incremental, so chains
        // are built just by passing the previous set's ID.
        var manifest = new BackupManifest
        {
            JobId = job.Id, CreatedAt = createdAt, ParentSetId = parent,
            Type = parent is null ? BackupType.Full : BackupType.Incremental,
        };
        var name = $"set-{manifest.SetId:N}";
        File.WriteAllText(Path.Combine(job.DestinationPath, name + ".manifest.json"), JsonSerializer.Serialize(manifest));
        File.WriteAllBytes(Path.Combine(job.DestinationPath, name + ".obk"), new byte[archiveBytes]);
        File.WriteAllText(Path.Combine(job.DestinationPath, name + ".obk.integrity"), "hash");
        return manifest;
    }

    /// <summary>
    /// The caller owns the returned TempDir and must dispose it. The zero defaults switch off the
    /// daily, weekly and monthly rules.
    /// </summary>
    private static (TempDir Tmp, BackupJob Job) NewJob(int keepLast, int daily = 0, int weekly = 0, int monthly = 0)
    {
        var tmp = new TempDir();
        var job = new BackupJob
        {
            DestinationPath = tmp.Root,
            Retention = { KeepLastN = keepLast, KeepDailyDays = daily, KeepWeeklyWeeks = weekly, KeepMonthlyMonths = monthly },
        };
        return (tmp, job);
    }

    /// <summary>
    /// This lists every set in the folder, whatever its job, so sets of other jobs show up too.
    /// </summary>
    private static HashSet<Guid> Remaining(BackupJob job) =>
        new BackupCatalog().ListBackupsAt(job.DestinationPath).Select(s => s.SetId).ToHashSet();

    [Fact]
    public async Task Backup_engine_applies_retention_after_each_run()
    {
        using var tmp = new TempDir();
        tmp.Write("src/a.txt", "a");
        var job = new BackupJob { Type = BackupType.Full, Sources = { tmp.Path("src") }, DestinationPath = tmp.Path("dst"),
            Retention = { KeepLastN = 2, KeepDailyDays = 0, KeepWeeklyWeeks = 0, KeepMonthlyMonths = 0 } };
        var engine = new FileBackupEngine(new ListLogger());
        // Three runs with KeepLastN = 2 should leave two manifests and two archives, which shows
        // that pruning happens inside each run.
        for (int i = 0; i < 3; i++) await engine.RunAsync(job);

        Assert.Equal(2, Directory.GetFiles(job.DestinationPath, "*.manifest.json").Length);
        Assert.Equal(2, Directory.GetFiles(job.DestinationPath, "*.obk").Length);
    }

    [Fact]
    public void Removed_sets_lose_archive_manifest_and_sidecar_while_parents_of_kept_sets_stay()
    {
        var (tmp, job) = NewJob(keepLast: 1);
        using var _ = tmp;
        var now = DateTimeOffset.Now;
        var lone = AddSet(tmp, job, now.AddHours(-5));
        var full = AddSet(tmp, job, now.AddHours(-4));
        var inc1 = AddSet(tmp, job, now.AddHours(-3), full.SetId);
        var inc2 = AddSet(tmp, job, now.AddHours(-2), inc1.SetId);
        // This set belongs to a different job in the same folder and is 30 days old. It must
        // survive, because Apply only prunes sets of the given job.
        var otherJob = AddSet(tmp, new BackupJob { DestinationPath = tmp.Root }, now.AddDays(-30));

        // KeepLastN = 1 keeps inc2, and inc2 needs inc1 and full to restore, so only "lone" goes.
        // Apply returns the number of sets removed, here 1.
        Assert.Equal(1, new RetentionService(new ListLogger()).Apply(job));

        Assert.Equal(new HashSet<Guid> { full.SetId, inc1.SetId, inc2.SetId, otherJob.SetId }, Remaining(job));
        // No file with lone's prefix may remain, including its manifest, archive and sidecar.
        Assert.Empty(Directory.GetFiles(tmp.Root, $"set-{lone.SetId:N}*"));
    }

    [Fact]
    public void Calendar_rules_keep_the_newest_set_of_each_recent_day_week_and_month()
    {
        var (tmp, job) = NewJob(keepLast: 0, daily: 2);
        using var _ = tmp;
        // This is local midnight today, so the hour offsets below stay within the intended
        // calendar days.
        var today = new DateTimeOffset(DateTime.Now.Date);
        // With daily: 2, the newest set of today (01:30) and of yesterday are kept, while the
        // 01:00 set and the one from two days ago are removed.
        var todayLate = AddSet(tmp, job, today.AddHours(1).AddMinutes(30));
        AddSet(tmp, job, today.AddHours(1));
        var yesterday = AddSet(tmp, job, today.AddDays(-1).AddHours(12));
        AddSet(tmp, job, today.AddDays(-2).AddHours(12));
        var service = new RetentionService(new ListLogger());

        service.Apply(job);
        Assert.Equal(new HashSet<Guid> { todayLate.SetId, yesterday.SetId }, Remaining(job));

        // Weekly 1 keeps only the newest set of the current week, so yesterday's set is removed
        // even though it is recent.
        job.Retention.KeepDailyDays = 0;
        job.Retention.KeepWeeklyWeeks = 1;
        service.Apply(job);
        Assert.Equal(new HashSet<Guid> { todayLate.SetId }, Remaining(job));

        job.Retention.KeepWeeklyWeeks = 0;
        job.Retention.KeepMonthlyMonths = 2;
        // This subtracts Day − 1 days to reach the 1st of this month. For example, on the 17th it
        // uses AddDays(-16).
        var firstOfMonth = today.AddDays(1 - today.Day);
        // Three days before the 1st is always in the previous month. Four days before is in the
        // same month but older. Forty days before is always at least two months back, because no
        // month is longer than 31 days. With monthly: 2, only todayLate and lastMonth survive.
        var lastMonth = AddSet(tmp, job, firstOfMonth.AddDays(-3));
        AddSet(tmp, job, firstOfMonth.AddDays(-4));
        AddSet(tmp, job, firstOfMonth.AddDays(-40));
        service.Apply(job);
        Assert.Equal(new HashSet<Guid> { todayLate.SetId, lastMonth.SetId }, Remaining(job));
    }

    [Fact]
    public void Size_cap_drops_the_oldest_sets_that_no_kept_set_depends_on()
    {
        // KeepLastN = 10 alone would keep all three sets, so any removal here comes from the size
        // cap.
        var (tmp, job) = NewJob(keepLast: 10);
        using var _ = tmp;
        var now = DateTimeOffset.Now;
        AddSet(tmp, job, now.AddHours(-4), archiveBytes: 100);
        var full = AddSet(tmp, job, now.AddHours(-3), archiveBytes: 100);
        var inc = AddSet(tmp, job, now.AddHours(-2), full.SetId, archiveBytes: 100);
        // The archives total 300 bytes against a 250-byte cap. Dropping the oldest independent set
        // brings the total to 200. "full" cannot go, because the kept "inc" depends on it.
        job.Retention.MaxTotalSizeBytes = 250;

        Assert.Equal(1, new RetentionService(new ListLogger()).Apply(job));
        Assert.Equal(new HashSet<Guid> { full.SetId, inc.SetId }, Remaining(job));
    }
}
