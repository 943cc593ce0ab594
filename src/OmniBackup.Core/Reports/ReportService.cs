/*
 * Builds a standalone HTML status page from the jobs, disk summaries, backup sets and a log text,
 * taking all headings from a translate callback. Every translated heading and data value is
 * HTML-encoded before it is placed, and AppendTable writes cells verbatim, so encoding happens
 * once at the call sites.
 */
using System.Net;
using System.Text;
using OmniBackup.Core.Backup;
using OmniBackup.Core.Partitioning;

namespace OmniBackup.Core.Reports;

public static class ReportService
{
    /// <summary>Log lines shown at the most, the newest ones.</summary>
    private const int RecentLogLines = 200;

    /// <summary>
    /// One HTML page with a summary of the jobs, a jobs table, a disks table, the backup sets found in
    /// the jobs' destinations and the recent log.
    /// Headings come from <paramref name="translate"/> under the Report.* keys; every value is
    /// HTML-encoded.
    /// </summary>
    public static string ExportSystemStatus(IReadOnlyList<BackupJob> jobs, IReadOnlyList<PhysicalDiskSummary> disks, IReadOnlyList<BackupSetSummary> backups, string logs, Func<string, string> translate)
    {
        // T encodes translated headings; E encodes any value, turning null into an empty string.
        string T(string key) => WebUtility.HtmlEncode(translate(key));
        static string E(object? value) => WebUtility.HtmlEncode(value?.ToString() ?? string.Empty);

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine($"<html><head><meta charset=\"utf-8\"><title>{T("Report.Title.Status")}</title>");
        sb.AppendLine("<style>body{font-family:Segoe UI,sans-serif;margin:24px}table{border-collapse:collapse;margin-bottom:24px}" +
                      "th,td{border:1px solid #ccc;padding:4px 8px;text-align:left}pre{background:#f4f4f4;padding:8px;white-space:pre-wrap}</style>");
        sb.AppendLine("</head><body>");
        sb.AppendLine($"<h1>{T("Report.Title.Status")}</h1>");
        // The generation time is local and carries its UTC offset.
        sb.AppendLine($"<p>{T("Report.GeneratedAt")}: {E(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"))}</p>");

        // Jobs with no schedule count as unscheduled, matching the Manual shown for them in the
        // jobs table.
        var scheduled = jobs.Count(j => j.Schedule is { Frequency: not ScheduleFrequency.Manual });
        sb.AppendLine("<ul>");
        sb.AppendLine($"<li>{T("Report.Summary.TotalJobs")}: {jobs.Count}</li>");
        sb.AppendLine($"<li>{T("Report.Summary.Encrypted")}: {jobs.Count(j => j.EncryptionEnabled)}</li>");
        sb.AppendLine($"<li>{T("Report.Summary.Scheduled")}: {scheduled}</li>");
        sb.AppendLine("</ul>");

        sb.AppendLine($"<h2>{T("Report.Title.Jobs")}</h2>");
        // The source/destination cell encodes each side separately so the arrow between them stays
        // literal; several sources are joined with "; ".
        AppendTable(sb, [T("Report.Table.JobName"), T("Report.Table.Type"), T("Report.Table.SourceDest"), T("Report.Table.Schedule"), T("Report.Table.LastStatus")],
            jobs.Select(j => new[]
            {
                E(j.Name), E(j.Type),
                $"{E(string.Join("; ", j.Sources))} → {E(j.DestinationPath)}",
                E(j.Schedule is null ? ScheduleFrequency.Manual.ToString() : $"{j.Schedule.Frequency} {j.Schedule.TimeOfDay:HH\\:mm}"),
                E(j.LastRunAt is null ? j.LastStatus.ToString() : $"{j.LastStatus} ({j.LastRunAt.Value.ToLocalTime():yyyy-MM-dd HH:mm})"),
            }));

        sb.AppendLine($"<h2>{T("Report.Section.DiskInfo")}</h2>");
        // Capacity uses 1024-based units: 500,107,862,016 bytes gives 465.8 GB.
        AppendTable(sb, ["#", T("Report.Table.Label"), T("Report.Table.Capacity"), T("Report.Table.Style"), T("Report.Table.Health"), T("Report.Table.BusType")],
            disks.Select(d => new[] { E(d.Number), E(d.Model), E($"{d.SizeBytes / 1024.0 / 1024 / 1024:F1} GB"), E(d.Style), E(d.Health), E(d.BusType) }));

        sb.AppendLine($"<h2>{T("Report.Title.History")}</h2>");
        // Sets are listed newest first; a set whose JobId matches no job gets an empty name cell.
        AppendTable(sb, [T("Report.Table.Date"), T("Report.Table.JobName"), T("Report.Table.Type"), T("Report.Table.Files"), T("Report.Table.Size")],
            backups.OrderByDescending(b => b.CreatedAt).Select(b => new[]
            {
                E(b.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")), E(jobs.FirstOrDefault(j => j.Id == b.JobId)?.Name), E(b.Type),
                E(b.FileCount.ToString("N0")), E($"{b.TotalBytes / 1024.0 / 1024:F1} MB"),
            }));

        // Splitting on \n and trimming \r handles both line endings; only the last 200 lines are
        // kept, and a trailing newline adds an empty line that counts toward them before Trim
        // drops it.
        var recent = logs.Split('\n').Select(l => l.TrimEnd('\r')).TakeLast(RecentLogLines);
        sb.AppendLine($"<h2>{T("Report.Section.RecentLogs")}</h2>");
        sb.AppendLine($"<pre>{E(string.Join("\n", recent).Trim())}</pre>");
        sb.AppendLine($"<p>{T("Report.Footer")}</p>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Headers and cells are inserted without encoding, so callers must pass already encoded text,
    /// as ExportSystemStatus does.
    /// </summary>
    private static void AppendTable(StringBuilder sb, string[] headers, IEnumerable<string[]> rows)
    {
        sb.AppendLine("<table><tr>" + string.Concat(headers.Select(h => $"<th>{h}</th>")) + "</tr>");
        foreach (var row in rows)
            sb.AppendLine("<tr>" + string.Concat(row.Select(c => $"<td>{c}</td>")) + "</tr>");
        sb.AppendLine("</table>");
    }
}
