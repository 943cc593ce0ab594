/*
 * Tests DataMigrationEngine's copy, sync, merge and resume paths on temporary folders, plus its
 * hash and progress helpers. Each run gets a fresh engine and a CopyJob from tmp/src to tmp/dst,
 * with retries off unless a test raises them. Checkpoints are read through the static
 * CopyCheckpoint.LoadAll, which takes no folder, so a run that ends with failures or a cancel
 * leaves one behind, and those tests delete it themselves. Age sets a file's write time minutes
 * into the past, or into the future for a negative value, which drives the newer-or-older
 * decisions in sync and conflict rules.
 */
using OmniBackup.Core.Migration;

namespace OmniBackup.Tests;

public class MigrationTests
{
    /// <summary>
    /// Discards progress reports for tests that do not inspect them.
    /// </summary>
    private static readonly IProgress<CopyProgress> NoProgress = new Progress<CopyProgress>();
    private static DataMigrationEngine Engine() => new(new ListLogger());

    /// <summary>
    /// RetryCount 0 makes a failing file fail at once instead of waiting through retries.
    /// </summary>
    private static CopyJob NewJob(TempDir tmp) => new() { SourcePath = tmp.Path("src"), DestinationPath = tmp.Path("dst"), RetryCount = 0 };

    private static void Age(string path, int minutes) => File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutes));

    [Fact]
    public async Task Copy_copies_the_tree_reports_progress_and_leaves_no_checkpoint()
    {
        using var tmp = new TempDir();
        tmp.Write("src/a.txt", "alpha");
        tmp.Write("src/deep/b.txt", "beta");
        var job = NewJob(tmp);
        var reports = new List<CopyProgress>();

        // SyncProgress records each report in the list as it is raised, so the count can be
        // checked right after the await.
        var result = await Engine().CopyAsync(job, new SyncProgress<CopyProgress>(reports), CancellationToken.None);

        // Nine bytes are alpha (5) plus beta (4); there is one report per file, giving two
        // reports, each carrying the total of two files.
        Assert.Equal((2, 9L, 0), (result.FilesCopied, result.BytesCopied, result.FilesFailed));
        Assert.Equal("beta", File.ReadAllText(tmp.Path("dst", "deep", "b.txt")));
        Assert.Equal(2, reports.Count);
        Assert.Equal(2, reports[0].FilesTotal);
        // A run with no failures deletes its checkpoint.
        Assert.DoesNotContain(CopyCheckpoint.LoadAll(), c => c.JobId == job.Id);
    }

    [Fact]
    public async Task One_way_sync_copies_only_new_or_changed_files()
    {
        using var tmp = new TempDir();
        Age(tmp.Write("src/same.txt", "same"), 10);
        tmp.Write("src/changed.txt", "new content");
        tmp.Write("dst/changed.txt", "old");
        var job = NewJob(tmp);
        // The first copy fills dst as a baseline for the sync; changed.txt is then rewritten with
        // longer content.
        await Engine().CopyAsync(job, NoProgress, CancellationToken.None);
        tmp.Write("src/changed.txt", "newer content");

        var result = await Engine().SyncAsync(job, NoProgress, CancellationToken.None);

        // Only changed.txt is copied, and same.txt is skipped as unchanged.
        Assert.Equal((1, 1L), (result.FilesCopied, result.FilesSkipped));
        Assert.Equal("newer content", File.ReadAllText(tmp.Path("dst", "changed.txt")));
    }

    [Fact]
    public async Task Mirror_sync_deletes_destination_files_missing_from_the_source_and_fills_a_new_destination()
    {
        using var tmp = new TempDir();
        tmp.Write("src/a.txt", "a");
        tmp.Write("dst/stale.txt", "stale");
        var job = NewJob(tmp);
        job.SyncMode = SyncMode.Mirror;

        await Engine().SyncAsync(job, NoProgress, CancellationToken.None);
        job.DestinationPath = tmp.Path("new", "dst");
        // The second sync points at a folder that does not exist yet and fills it from the source.
        await Engine().SyncAsync(job, NoProgress, CancellationToken.None);

        Assert.True(File.Exists(tmp.Path("dst", "a.txt")));
        // Mirror mode removed stale.txt because it has no counterpart in the source.
        Assert.False(File.Exists(tmp.Path("dst", "stale.txt")));
        Assert.Equal("a", File.ReadAllText(tmp.Path("new", "dst", "a.txt")));
    }

    [Fact]
    public async Task Two_way_sync_brings_newer_and_destination_only_files_back_to_the_source()
    {
        using var tmp = new TempDir();
        tmp.Write("src/from-src.txt", "s");
        Age(tmp.Write("src/edited.txt", "old"), 30);
        // The destination copy of edited.txt is 5 minutes old against 30 for the source, so it is
        // the newer one and flows back.
        Age(tmp.Write("dst/edited.txt", "edited in destination"), 5);
        tmp.Write("dst/from-dst.txt", "d");
        var job = NewJob(tmp);
        job.SyncMode = SyncMode.TwoWay;

        var result = await Engine().SyncAsync(job, NoProgress, CancellationToken.None);

        Assert.Equal("s", File.ReadAllText(tmp.Path("dst", "from-src.txt")));
        Assert.Equal("d", File.ReadAllText(tmp.Path("src", "from-dst.txt")));
        Assert.Equal("edited in destination", File.ReadAllText(tmp.Path("src", "edited.txt")));
        Assert.Equal("edited in destination", File.ReadAllText(tmp.Path("dst", "edited.txt")));
        // Three copies: from-src.txt to dst, from-dst.txt to src, and edited.txt from dst to src.
        Assert.Equal(3, result.FilesCopied);
    }

    [Fact]
    public async Task Merge_goes_into_a_named_folder_or_straight_into_the_root()
    {
        using var tmp = new TempDir();
        tmp.Write("src/sub/a.txt", "a");
        var job = NewJob(tmp);
        job.MergeFolderName = "Imported";

        await Engine().MergeAsync(job, NoProgress, CancellationToken.None);
        // With the default merge mode, the source tree is placed under MergeFolderName inside the
        // destination.
        Assert.True(File.Exists(tmp.Path("dst", "Imported", "sub", "a.txt")));

        job.MergeMode = MergeMode.RootMerge;
        await Engine().MergeAsync(job, NoProgress, CancellationToken.None);
        // RootMerge drops the folder name and puts sub directly under the destination root.
        Assert.True(File.Exists(tmp.Path("dst", "sub", "a.txt")));
    }

    [Fact]
    public async Task Resume_copies_only_what_the_checkpoint_has_not_completed()
    {
        using var tmp = new TempDir();
        var done = tmp.Write("src/done.txt", "done");
        tmp.Write("src/todo.txt", "todo");
        // A checkpoint for a job that already copied done.txt, with Skip stored by name as its
        // conflict rule.
        var checkpoint = new CopyCheckpoint
        {
            JobId = Guid.NewGuid(), SourcePath = tmp.Path("src"), DestinationPath = tmp.Path("dst"),
            ConflictRule = nameof(ConflictRule.Skip), CompletedFiles = { done },
        };
        checkpoint.Save();
        var saved = Assert.Single(CopyCheckpoint.LoadAll(), c => c.JobId == checkpoint.JobId);
        // The reloaded set matches the path in upper case, and a later test matches it in its
        // original case, so completed paths compare without regard to case.
        Assert.Contains(done.ToUpperInvariant(), saved.CompletedFiles);

        var result = await Engine().ResumeAsync(saved, NoProgress, CancellationToken.None);

        Assert.Equal(1, result.FilesCopied);
        Assert.True(File.Exists(tmp.Path("dst", "todo.txt")));
        Assert.False(File.Exists(tmp.Path("dst", "done.txt")));
        Assert.DoesNotContain(CopyCheckpoint.LoadAll(), c => c.JobId == checkpoint.JobId);
    }

    [Fact]
    public async Task A_failed_file_is_reported_and_its_checkpoint_kept_for_resume()
    {
        using var tmp = new TempDir();
        tmp.Write("src/blocked/a.txt", "a");
        // A file named blocked sits where the folder for blocked/a.txt must be created, so that
        // copy fails.
        tmp.Write("dst/blocked", "a file where a folder must go");
        var job = NewJob(tmp);

        var result = await Engine().CopyAsync(job, NoProgress, CancellationToken.None);

        Assert.Equal(1, result.FilesFailed);
        Assert.EndsWith("a.txt", Assert.Single(result.Failures).File);
        // A run with a failure keeps its checkpoint with the failed file listed; the test deletes
        // it so it does not outlive the test.
        var checkpoint = Assert.Single(CopyCheckpoint.LoadAll(), c => c.JobId == job.Id);
        Assert.Single(checkpoint.FailedFiles);
        checkpoint.Delete();
    }

    [Fact]
    public async Task A_cancel_during_a_retry_delay_ends_the_run_as_cancelled_and_keeps_its_checkpoint()
    {
        using var tmp = new TempDir();
        var done = tmp.Write("src/done.txt", "done");
        tmp.Write("src/sub/blocked.txt", "b");
        // A folder named blocked.txt stands where the file must be written, so each attempt fails
        // and the engine retries up to three times.
        Directory.CreateDirectory(tmp.Path("dst", "sub", "blocked.txt"));
        var job = NewJob(tmp);
        job.RetryCount = 3;
        job.BufferSizeMb = 1;
        using var cts = new CancellationTokenSource();
        // The cancel after 250 ms arrives while the engine is waiting between retries of
        // blocked.txt.
        cts.CancelAfter(250);

        var result = await Engine().CopyAsync(job, NoProgress, cts.Token);

        // Cancellation ends the run with WasCancelled set rather than an exception, and the
        // checkpoint keeps done.txt as completed for a later resume.
        Assert.True(result.WasCancelled);
        var checkpoint = Assert.Single(CopyCheckpoint.LoadAll(), c => c.JobId == job.Id);
        Assert.Contains(done, checkpoint.CompletedFiles);
        checkpoint.Delete();
    }

    [Fact]
    public async Task Dedup_copies_a_file_whose_identical_twin_failed_to_copy()
    {
        using var tmp = new TempDir();
        tmp.Write("src/a.txt", "same bytes");
        tmp.Write("src/sub/b.txt", "same bytes");
        // A folder at dst/a.txt makes the copy of a.txt fail.
        Directory.CreateDirectory(tmp.Path("dst", "a.txt"));
        var job = NewJob(tmp);
        job.EnableDedup = true;

        var result = await Engine().CopyAsync(job, NoProgress, CancellationToken.None);

        // b.txt has the same bytes as a.txt but is still copied in full, because its twin never
        // reached the destination; this gives one copy and one failure.
        Assert.Equal((1, 1), (result.FilesCopied, result.FilesFailed));
        Assert.Equal("same bytes", File.ReadAllText(tmp.Path("dst", "sub", "b.txt")));
        CopyCheckpoint.LoadAll().Single(c => c.JobId == job.Id).Delete();
    }

    [Fact]
    public async Task Conflict_rules_skip_rename_or_overwrite_older_and_differently_sized_files()
    {
        using var tmp = new TempDir();
        tmp.Write("src/a.txt", "source");
        // Resets dst to a single a.txt with the given content and age, copies "source" under the
        // rule and returns what a.txt holds afterwards; a negative age dates the existing file in
        // the future, newer than the source.
        async Task<string> CopyWith(ConflictRule rule, string existing, int existingAgeMinutes)
        {
            Directory.CreateDirectory(tmp.Path("dst"));
            foreach (var f in Directory.GetFiles(tmp.Path("dst"))) File.Delete(f);
            Age(tmp.Write("dst/a.txt", existing), existingAgeMinutes);
            var job = NewJob(tmp);
            job.ConflictRule = rule;
            await Engine().CopyAsync(job, NoProgress, CancellationToken.None);
            return File.ReadAllText(tmp.Path("dst", "a.txt"));
        }

        // Skip keeps any existing file.
        Assert.Equal("kept", await CopyWith(ConflictRule.Skip, "kept", 60));
        // OverwriteAlways replaces even a newer file.
        Assert.Equal("source", await CopyWith(ConflictRule.OverwriteAlways, "newer!", -60));
        // OverwriteIfOlder keeps the newer existing file and replaces the one that is an hour old.
        Assert.Equal("newer!", await CopyWith(ConflictRule.OverwriteIfOlder, "newer!", -60));
        Assert.Equal("source", await CopyWith(ConflictRule.OverwriteIfOlder, "old", 60));
        // sixchr and source are both six bytes, so OverwriteIfDifferentSize keeps the existing
        // file despite its age; "longer text" differs in size and is replaced even though it is
        // newer.
        Assert.Equal("sixchr", await CopyWith(ConflictRule.OverwriteIfDifferentSize, "sixchr", 60));
        Assert.Equal("source", await CopyWith(ConflictRule.OverwriteIfDifferentSize, "longer text", -60));
        // AutoRename keeps the existing file and writes the source beside it as a(1).txt.
        Assert.Equal("mine", await CopyWith(ConflictRule.AutoRename, "mine", 60));
        Assert.Equal("source", File.ReadAllText(tmp.Path("dst", "a(1).txt")));
    }

    [Fact]
    public async Task Hash_verify_and_direct_io_copy_and_the_save_log_action_writes_a_result_log()
    {
        using var tmp = new TempDir();
        // 5000 bytes are copied with direct I/O, a 1 MB buffer and CRC32 verification; the size
        // check confirms the copy has exactly the source length.
        tmp.Write("src/a.bin", new string('x', 5000));
        var job = NewJob(tmp);
        job.VerifyHash = HashAlgorithmType.CRC32;
        job.UseDirectIo = true;
        job.BufferSizeMb = 1;
        job.PostTaskAction = PostTaskAction.SaveLog;

        var result = await Engine().CopyAsync(job, NoProgress, CancellationToken.None);

        Assert.Equal(1, result.FilesCopied);
        Assert.Equal(5000, new FileInfo(tmp.Path("dst", "a.bin")).Length);
        // SaveLog writes one omnibackup-copy-*.log into the destination, whose Korean summary
        // gives the count of one file.
        var log = Assert.Single(Directory.GetFiles(tmp.Path("dst"), "omnibackup-copy-*.log"));
        Assert.Contains("1개 파일", File.ReadAllText(log));
    }

    [Fact]
    public async Task Copy_verified_with_xxh3_copies_and_checks_the_file()
    {
        using var tmp = new TempDir();
        tmp.Write("src/a.txt", "content to verify");
        var job = NewJob(tmp);
        job.VerifyHash = HashAlgorithmType.Xxh3;

        var result = await Engine().CopyAsync(job, NoProgress, CancellationToken.None);

        Assert.Equal((1, 0), (result.FilesCopied, result.FilesFailed));
        Assert.Equal("content to verify", File.ReadAllText(tmp.Path("dst", "a.txt")));
    }

    [Fact]
    public void Hashes_are_lowercase_hex_of_the_chosen_algorithm()
    {
        using var tmp = new TempDir();
        // "123456789" is the usual check input, so the CRC32 and MD5 values are its standard check
        // values.
        var file = tmp.Write("a.txt", "123456789");
        Assert.Equal("cbf43926", DataMigrationEngine.ComputeHash(file, HashAlgorithmType.CRC32));
        Assert.Equal("25f9e794323b453885f5181f1b624d0b", DataMigrationEngine.ComputeHash(file, HashAlgorithmType.MD5));
        Assert.Equal(64, DataMigrationEngine.ComputeHash(file, HashAlgorithmType.SHA256).Length);
        // Xxh3 is checked on an empty file, and None gives an empty string.
        Assert.Equal("2d06800538d394c2", DataMigrationEngine.ComputeHash(tmp.Write("empty", ""), HashAlgorithmType.Xxh3));
        Assert.Equal("", DataMigrationEngine.ComputeHash(file, HashAlgorithmType.None));
    }

    [Fact]
    public void Progress_texts_give_percent_speed_and_time_left()
    {
        // The arguments read as 1 of 4 files, 512 KB of 3 MB, and 1 MB per second: 1/4 is 25
        // percent, 0.5 of 3 MB is 100/6 percent, and the remaining 2.5 MB at 1 MB/s takes 2.5
        // seconds, shown as 0:00:03.
        var p = new CopyProgress(1, 4, 512 * 1024, 3 * 1024 * 1024, 1024 * 1024, "a.txt", 0, 0);
        Assert.Equal(25, p.PercentFiles);
        Assert.Equal(100.0 / 6, p.PercentBytes, 6);
        Assert.Equal("1.0 MB/s", p.SpeedText);
        Assert.Equal("0:00:03", p.EtaText);
        // With zero speed no time can be estimated, so the text is a dash; zero files in total
        // gives 0 percent instead of dividing by zero.
        Assert.Equal("—", (p with { BytesPerSecond = 0 }).EtaText);
        Assert.Equal(0, new CopyProgress(0, 0, 0, 0, 0, "", 0, 0).PercentFiles);
    }
}
