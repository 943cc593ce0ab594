/*
 * Checks that ReportService.ExportSystemStatus builds an HTML status report from jobs, disks,
 * backup sets and a log text. It also checks that every user-supplied value is HTML-encoded and
 * that only the tail of the log is kept. Section labels come from a translator callback, so the
 * assertions can find the resource keys in the output.
 */
using OmniBackup.Core.Backup;
using OmniBackup.Core.Partitioning;
using OmniBackup.Core.Reports;

namespace OmniBackup.Tests;

public class ReportTests
{
    [Fact]
    public void Status_report_lists_jobs_disks_and_the_recent_log_with_values_encoded()
    {
        // One job is encrypted and scheduled Daily, and the other is Manual, so the summary counts
        // are expected to be 2 total, 1 encrypted and 1 scheduled, which means Manual does not
        // count as scheduled.
        var jobs = new List<BackupJob>
        {
            new() { Name = "<script>alert(1)</script>", Sources = { @"C:\Docs" }, DestinationPath = @"D:\Backups", EncryptionEnabled = true,
                    Schedule = new ScheduleDescriptor { Frequency = ScheduleFrequency.Daily }, LastStatus = BackupStatus.Succeeded },
            new() { Name = "Photos & Videos", Schedule = new ScheduleDescriptor { Frequency = ScheduleFrequency.Manual } },
        };
        // SizeBytes is 1L << 40 = 1,099,511,627,776 bytes, which the report is expected to show as
        // "1024.0 GB", that is, divided by 1024³.
        var disks = new List<PhysicalDiskSummary>
        {
            new() { Number = 0, Model = "Samsung SSD 990", SizeBytes = 1L << 40, Style = PartitionStyle.Gpt, Health = DiskHealthStatus.Good, BusType = "NVMe" },
        };
        // There are 250 numbered lines, then an error line containing "<", so the test can check
        // both log truncation and encoding.
        var logs = string.Join("\n", Enumerable.Range(1, 250).Select(i => $"line {i}")) + "\n[Error] a < b";

        // JobId points at the second job, so the set's row is expected to show that job's encoded
        // name. 3 << 20 = 3,145,728 bytes is expected to render as "3.0 MB", and 1234 files as
        // "1,234".
        var sets = new List<BackupSetSummary> { new() { JobId = jobs[1].Id, Type = BackupType.Full, FileCount = 1234, TotalBytes = 3 << 20 } };

        // The translator wraps each key in brackets, so a label in the output reveals which
        // resource key produced it.
        var html = ReportService.ExportSystemStatus(jobs, disks, sets, logs, key => $"[{key}]");

        Assert.Contains("<li>[Report.Summary.TotalJobs]: 2</li>", html);
        Assert.Contains("<li>[Report.Summary.Encrypted]: 1</li>", html);
        Assert.Contains("<li>[Report.Summary.Scheduled]: 1</li>", html);
        Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;", html);
        Assert.DoesNotContain("<script>", html);
        Assert.Contains("Photos &amp; Videos", html);
        Assert.Contains(@"C:\Docs → D:\Backups", html);
        Assert.Contains("<td>Samsung SSD 990</td><td>1024.0 GB</td><td>Gpt</td><td>Good</td><td>NVMe</td>", html);
        Assert.Contains("<td>Photos &amp; Videos</td><td>Full</td><td>1,234</td><td>3.0 MB</td>", html);
        Assert.Contains("[Error] a &lt; b", html);
        Assert.DoesNotContain("line 50\n", html);
        Assert.Contains("[Report.Section.RecentLogs]", html);
    }
}
