using OmniBackup.Core.Backup;
using OmniBackup.Core.Logging;

namespace OmniBackup.Core.Retention;

/// <summary>
/// Applies a job's RetentionPolicy to the sets it left in its destination folder.
/// </summary>
public sealed class RetentionService
{
    private readonly IAppLogger _logger;
    private readonly BackupCatalog _catalog = new();

    public RetentionService(IAppLogger logger) => _logger = logger;

    /// <summary>
    /// Keeps the newest KeepLastN sets, the newest set of each of the last daily, weekly and monthly
    /// periods, and every parent of a kept set so chains stay restorable; with MaxTotalSizeBytes set,
    /// the oldest kept sets that no kept set depends on go until the archives fit. Returns how many
    /// sets were removed.
    /// </summary>
    public int Apply(BackupJob job)
    {
        var policy = job.Retention;
        // ListBackupsAt returns the sets newest first.
        var sets = _catalog.ListBackupsAt(job.DestinationPath).Where(s => s.JobId == job.Id).ToList();
        var byId = sets.GroupBy(s => s.SetId).ToDictionary(g => g.Key, g => g.First());

        var kept = new HashSet<Guid>(sets.Take(Math.Max(0, policy.KeepLastN)).Select(s => s.SetId));
        var today = DateTime.Now.Date;
        var thisWeek = WeekStart(today);
        var thisMonth = new DateTime(today.Year, today.Month, 1);
        KeepNewestPerPeriod(sets, kept, policy.KeepDailyDays, d => d.Date, today.AddDays(1 - policy.KeepDailyDays));
        KeepNewestPerPeriod(sets, kept, policy.KeepWeeklyWeeks, WeekStart, thisWeek.AddDays(7 * (1 - policy.KeepWeeklyWeeks)));
        KeepNewestPerPeriod(sets, kept, policy.KeepMonthlyMonths, d => new DateTime(d.Year, d.Month, 1), thisMonth.AddMonths(1 - policy.KeepMonthlyMonths));

        foreach (var id in kept.ToList())
        {
            var current = byId[id];
            while (current.ParentSetId is Guid parentId && byId.TryGetValue(parentId, out var parent) && kept.Add(parentId))
                current = parent;
        }

        if (policy.MaxTotalSizeBytes is long maxBytes)
        {
            long total = sets.Where(s => kept.Contains(s.SetId)).Sum(s => ArchiveSize(s));
            while (total > maxBytes)
            {
                var oldest = sets.LastOrDefault(s => kept.Contains(s.SetId)
                    && !sets.Any(k => kept.Contains(k.SetId) && k.ParentSetId == s.SetId));
                if (oldest is null) break;
                kept.Remove(oldest.SetId);
                total -= ArchiveSize(oldest);
            }
        }

        int removed = 0;
        foreach (var set in sets.Where(s => !kept.Contains(s.SetId)))
        {
            try
            {
                foreach (var path in new[] { set.ArchivePath, set.ManifestPath, set.ArchivePath + ".integrity" })
                    if (File.Exists(path)) File.Delete(path);
                removed++;
                _logger.Info($"Retention: removed set {set.SetId} ({set.Display}).");
            }
            catch (Exception ex)
            {
                _logger.Warn($"Retention: could not remove set {set.SetId}: {ex.Message}");
            }
        }
        return removed;
    }

    private static void KeepNewestPerPeriod(List<BackupSetSummary> newestFirst, HashSet<Guid> kept, int periods,
        Func<DateTime, DateTime> periodStart, DateTime firstPeriod)
    {
        if (periods <= 0) return;
        var seen = new HashSet<DateTime>();
        foreach (var set in newestFirst)
        {
            var period = periodStart(set.CreatedAt.LocalDateTime);
            if (period >= firstPeriod && seen.Add(period)) kept.Add(set.SetId);
        }
    }

    private static DateTime WeekStart(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    private static long ArchiveSize(BackupSetSummary set) => File.Exists(set.ArchivePath) ? new FileInfo(set.ArchivePath).Length : 0;
}
