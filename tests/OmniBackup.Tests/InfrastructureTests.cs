/*
 * Checks the settings store, the file logger, the crash reporter and the local disk destination
 * against a temporary folder. SettingsService keeps settings.json and jobs.json under the root it
 * is given, and the two react differently to corrupt content. The logger and crash reporter tests
 * read back the text they wrote, and the destination test probes a folder that does not exist yet.
 */
using OmniBackup.Core.Backup;
using OmniBackup.Core.Configuration;
using OmniBackup.Core.Destinations;
using OmniBackup.Core.Diagnostics;
using OmniBackup.Core.Logging;

namespace OmniBackup.Tests;

public class InfrastructureTests
{
    [Fact]
    public void Settings_and_jobs_round_trip_and_the_runtime_password_is_never_saved()
    {
        using var tmp = new TempDir();
        var service = new SettingsService(tmp.Root);

        // The first Load creates settings.json with defaults, including a logs folder under the
        // root.
        var first = service.Load();
        Assert.Equal(Path.Combine(tmp.Root, "logs"), first.LogDirectory);
        Assert.True(File.Exists(tmp.Path("settings.json")));

        first.Language = "ko-KR";
        first.RecentDestinations.Add(@"D:\Backups");
        service.Save(first);
        // A new service over the same root reads back what the first one saved.
        var again = new SettingsService(tmp.Root).Load();
        Assert.Equal("ko-KR", again.Language);
        Assert.Equal(@"D:\Backups", Assert.Single(again.RecentDestinations));

        Assert.Empty(service.LoadJobs());
        var job = new BackupJob { Name = "Nightly", RuntimePassword = "plain", Schedule = new ScheduleDescriptor() };
        service.SaveJobs([job]);
        var loaded = Assert.Single(service.LoadJobs());
        Assert.Equal((job.Id, "Nightly"), (loaded.Id, loaded.Name));
        // RuntimePassword is left out of jobs.json entirely, so it is null after loading and its
        // text never appears in the file.
        Assert.Null(loaded.RuntimePassword);
        Assert.DoesNotContain("plain", File.ReadAllText(tmp.Path("jobs.json")));
        // Truncating jobs.json to 20 characters makes LoadJobs throw InvalidDataException rather
        // than return an empty list.
        File.WriteAllText(tmp.Path("jobs.json"), File.ReadAllText(tmp.Path("jobs.json"))[..20]);
        Assert.Throws<InvalidDataException>(() => service.LoadJobs());

        File.WriteAllText(tmp.Path("settings.json"), "{ broken");
        // A corrupt settings.json, by contrast, yields default settings with en-US as the
        // language.
        Assert.Equal("en-US", service.Load().Language);
    }

    [Fact]
    public void File_logger_drops_lines_below_its_level_and_after_dispose()
    {
        using var tmp = new TempDir();
        var path = tmp.Path("logs", "app.log");
        // With the level at Info, Debug lines are dropped while Info and Error lines are written.
        var logger = new FileLogger(path, LogLevel.Info);
        logger.Debug("hidden debug");
        logger.Info("shown info");
        logger.Error("failed", new InvalidOperationException("cause"));
        logger.Dispose();
        // A write after Dispose is ignored without throwing.
        logger.Warn("after dispose");

        var text = File.ReadAllText(path);
        // Level names are padded to a fixed width, so Info appears as "[Info ]" beside "[Error]".
        Assert.Contains("[Info ] shown info", text);
        Assert.Contains("[Error] failed", text);
        Assert.Contains("InvalidOperationException: cause", text);
        Assert.DoesNotContain("hidden debug", text);
        Assert.DoesNotContain("after dispose", text);
    }

    [Fact]
    public void Crash_reporter_writes_the_exception_chain_and_keeps_the_newest_twenty()
    {
        using var tmp = new TempDir();
        var logger = new ListLogger();
        var reporter = new CrashReporter(tmp.Root, "1.2.3", logger);
        // Creates 22 old crash files dated one to 22 days back, crash-old00 the newest and
        // crash-old21 the oldest.
        for (int i = 0; i < 22; i++)
        {
            var stale = tmp.Write($"crash-old{i:00}.txt", "old");
            File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-1 - i));
        }

        // The new report makes 23 files; pruning to the newest 20 removes old19, old20 and old21
        // and keeps the new report.
        var path = reporter.Report("Test", new InvalidOperationException("outer", new IOException("inner")));

        var body = File.ReadAllText(path!);
        Assert.Contains("App version: 1.2.3", body);
        // Each exception in the InnerException chain is numbered from 0 with its full type name.
        Assert.Contains("Exception [0]: System.InvalidOperationException", body);
        Assert.Contains("Exception [1]: System.IO.IOException", body);
        Assert.Equal(20, Directory.GetFiles(tmp.Root, "crash-*.txt").Length);
        Assert.True(File.Exists(path));
        Assert.False(File.Exists(tmp.Path("crash-old21.txt")));
        Assert.Contains(logger.Lines, l => l.StartsWith("ERROR Crash dump written"));
    }

    [Fact]
    public async Task Local_destination_probes_writability_and_tells_its_kind()
    {
        using var tmp = new TempDir();
        var destination = new LocalDiskDestination(tmp.Path("new", "target"));
        // EnsureWritableAsync creates the missing folder and leaves it empty, so its write probe
        // does not remain.
        await destination.EnsureWritableAsync();
        Assert.Empty(Directory.GetFileSystemEntries(tmp.Path("new", "target")));
        Assert.True(await destination.GetAvailableBytesAsync() > 0);
        Assert.Equal(BackupDestinationKind.LocalDisk, destination.Kind);
        // A UNC path beginning with \\ is classed as a network share.
        Assert.Equal(BackupDestinationKind.NetworkShare, new LocalDiskDestination(@"\\server\share").Kind);
    }
}
