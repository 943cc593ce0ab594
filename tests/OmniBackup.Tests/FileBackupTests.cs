/*
 * Drives FileBackupEngine and BackupCatalog end to end against temporary folders: each test builds
 * a source tree, runs a backup job, then reads the manifest JSON, lists archive entries or
 * restores and compares the restored files. Full, incremental and differential runs are linked
 * through ParentSetId, and BuildChain plus RestoreChainAsync replay the sets oldest first. Other
 * tests cover path escapes in foreign archives, encryption and Brotli containers, manifest
 * verification, job validation, filter pattern modes, and how the catalog finds manifests and
 * their archives.
 */
using System.IO.Compression;
using System.Text.Json;
using OmniBackup.Core.Backup;
using OmniBackup.Core.Compression;
using OmniBackup.Core.Encryption;

namespace OmniBackup.Tests;

public class FileBackupTests
{
    /// <summary>
    /// Builds a job over tmp/src that writes to tmp/dst, defaulting to a full backup, with an
    /// engine that logs to an in-memory list.
    /// </summary>
    private static (FileBackupEngine Engine, BackupJob Job) NewJob(TempDir tmp, BackupType type = BackupType.Full)
    {
        var job = new BackupJob { Name = "Docs", Type = type, Sources = { tmp.Path("src") }, DestinationPath = tmp.Path("dst") };
        return (new FileBackupEngine(new ListLogger()), job);
    }

    /// <summary>
    /// Reads the manifest the engine wrote for a run; ManifestPath is set on every run these tests
    /// read it from.
    /// </summary>
    private static BackupManifest ReadManifest(BackupResult r) =>
        JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(r.ManifestPath!))!;

    [Fact]
    public async Task Backup_then_restore_brings_back_the_tree_and_honours_excludes()
    {
        using var tmp = new TempDir();
        tmp.Write("src/a.txt", "alpha");
        tmp.Write("src/sub/b.txt", "beta");
        tmp.Write("src/cache/skip.tmp", "junk");
        var (engine, job) = NewJob(tmp);
        // The pattern "cache/" drops src/cache/skip.tmp, which is why two files are counted rather
        // than three.
        job.ExcludePatterns.Add("cache/");

        var backup = await engine.RunAsync(job);
        Assert.Equal(BackupStatus.Succeeded, backup.Status);
        Assert.Equal(2, backup.FilesProcessed);
        var manifest = ReadManifest(backup);
        // In a full backup every file is recorded as Added.
        Assert.All(manifest.Files, f => Assert.Equal(FileEntryStatus.Added, f.Status));

        var restore = await engine.RestoreAsync(backup.ArchivePath!, tmp.Path("out"));
        Assert.Equal(BackupStatus.Succeeded, restore.Status);
        Assert.Equal("alpha", File.ReadAllText(tmp.Path("out", "a.txt")));
        Assert.Equal("beta", File.ReadAllText(tmp.Path("out", "sub", "b.txt")));
        // The excluded folder is not recreated on restore, since nothing inside it was archived.
        Assert.False(Directory.Exists(tmp.Path("out", "cache")));
    }

    [Fact]
    public async Task Two_sources_with_a_file_at_the_same_relative_path_keep_both_files()
    {
        using var tmp = new TempDir();
        tmp.Write("one/notes.txt", "from one");
        tmp.Write("two/notes.txt", "from two");
        var (engine, job) = NewJob(tmp);
        // Both sources hold notes.txt at the same relative path, and the restore must yield both
        // contents, so neither entry may overwrite the other in the archive.
        job.Sources = [tmp.Path("one"), tmp.Path("two")];
        job.VerifyAfterBackup = true;

        var backup = await engine.RunAsync(job);
        Assert.True(ReadManifest(backup).Verified);

        await engine.RestoreAsync(backup.ArchivePath!, tmp.Path("out"));
        var restored = Directory.GetFiles(tmp.Path("out"), "notes.txt", SearchOption.AllDirectories).Select(File.ReadAllText);
        // Sorting makes the check independent of which folder each copy is restored into.
        Assert.Equal(new[] { "from one", "from two" }, restored.Order());
    }

    [Fact]
    public async Task Restore_refuses_entries_that_lead_outside_the_restore_folder()
    {
        using var tmp = new TempDir();
        var archive = tmp.Path("foreign.obk");
        // Builds a plain zip by hand with an entry named ../outside.txt, which would resolve one
        // level above the restore folder.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("../outside.txt").Open()))
            writer.Write("x");
        var engine = new FileBackupEngine(new ListLogger());

        Assert.Equal(BackupStatus.Failed, (await engine.RestoreAsync(archive, tmp.Path("all", "out"))).Status);
        Assert.Equal(BackupStatus.Failed, (await engine.RestoreSelectedAsync(archive, tmp.Path("some", "out"), ["../outside.txt"])).Status);
        // Restoring into all/out or some/out would put the escaped entry at all/outside.txt or
        // some/outside.txt; neither may exist.
        Assert.False(File.Exists(tmp.Path("all", "outside.txt")) || File.Exists(tmp.Path("some", "outside.txt")));
    }

    [Fact]
    public async Task Incremental_chain_stores_only_changes_and_restores_in_order()
    {
        using var tmp = new TempDir();
        tmp.Write("src/keep.txt", "same");
        tmp.Write("src/edit.txt", "v1");
        var (engine, job) = NewJob(tmp);
        // The full set holds keep.txt and edit.txt at v1.
        var full = await engine.RunAsync(job);

        tmp.Write("src/edit.txt", "v2");
        tmp.Write("src/new.txt", "fresh");
        job.Type = BackupType.Incremental;
        // The incremental run compares against the full set: edit.txt changed, new.txt was added,
        // and keep.txt is untouched.
        var inc = await engine.RunAsync(job);

        var manifest = ReadManifest(inc);
        Assert.Equal(full.SetId, manifest.ParentSetId);
        Assert.Equal(FileEntryStatus.Modified, manifest.Files.Single(f => f.RelativePath == "edit.txt").Status);
        Assert.Equal(FileEntryStatus.Added, manifest.Files.Single(f => f.RelativePath == "new.txt").Status);
        Assert.Equal(FileEntryStatus.Unchanged, manifest.Files.Single(f => f.RelativePath == "keep.txt").Status);

        var catalog = new BackupCatalog();
        // Unchanged files are listed in the manifest but not stored in the incremental archive, so
        // only two entries appear.
        Assert.Equal(new[] { "edit.txt", "new.txt" }, catalog.ListArchiveEntries(inc.ArchivePath!, null).Select(e => e.Path).Order());
        var target = catalog.ListBackupsAt(job.DestinationPath).Single(s => s.SetId == inc.SetId);
        // BuildChain walks from the target back to its full set and returns the full set first,
        // then the incremental.
        var chain = catalog.BuildChain(job.DestinationPath, target);
        Assert.Equal(new[] { full.SetId, inc.SetId }, chain.Select(s => (Guid?)s.SetId));

        // Restoring the archives in chain order lets the later set overwrite edit.txt with v2,
        // while keep.txt comes only from the full set.
        var restored = await engine.RestoreChainAsync(chain.Select(s => s.ArchivePath).ToList(), tmp.Path("out"));
        Assert.Equal(BackupStatus.Succeeded, restored.Status);
        Assert.Equal("same", File.ReadAllText(tmp.Path("out", "keep.txt")));
        Assert.Equal("v2", File.ReadAllText(tmp.Path("out", "edit.txt")));
        Assert.Equal("fresh", File.ReadAllText(tmp.Path("out", "new.txt")));
    }

    [Fact]
    public async Task Differential_compares_against_the_last_full_set()
    {
        using var tmp = new TempDir();
        tmp.Write("src/a.txt", "a1");
        tmp.Write("src/b.txt", "b1");
        var (engine, job) = NewJob(tmp);
        var full = await engine.RunAsync(job);

        job.Type = BackupType.Differential;
        tmp.Write("src/a.txt", "a2");
        // The first differential stores a.txt, changed to a2.
        await engine.RunAsync(job);
        tmp.Write("src/b.txt", "b2");
        // The second differential still names the full set as its parent rather than the first
        // differential, so it stores both a.txt and b.txt, each changed since the full backup.
        var second = await engine.RunAsync(job);

        Assert.Equal(full.SetId, ReadManifest(second).ParentSetId);
        Assert.Equal(new[] { "a.txt", "b.txt" },
            new BackupCatalog().ListArchiveEntries(second.ArchivePath!, null).Select(e => e.Path).Order());
    }

    [Fact]
    public async Task Encrypted_brotli_set_lists_verifies_and_restores_only_with_its_password()
    {
        using var tmp = new TempDir();
        tmp.Write("src/secret.txt", "top secret");
        tmp.Write("src/other.txt", "other");
        var (engine, job) = NewJob(tmp);
        job.EncryptionEnabled = true;
        // RuntimePassword supplies the password for this run only; the engine clears it
        // afterwards, as the null check below shows.
        job.RuntimePassword = "pw";
        job.CompressionAlgorithm = CompressionAlgorithm.Brotli;
        job.VerifyAfterBackup = true;

        var backup = await engine.RunAsync(job);
        Assert.Equal(BackupStatus.Succeeded, backup.Status);
        Assert.Null(job.RuntimePassword);
        var manifest = ReadManifest(backup);
        Assert.True(manifest.Verified);
        Assert.True(manifest.Encrypted);

        var catalog = new BackupCatalog();
        // Without the password, the encrypted archive lists as empty instead of throwing.
        Assert.Empty(catalog.ListArchiveEntries(backup.ArchivePath!, null));
        Assert.Equal(2, catalog.ListArchiveEntries(backup.ArchivePath!, "pw").Count);
        Assert.True(await engine.VerifyArchiveAsync(backup.ArchivePath!, manifest, "pw", null));

        // Restore fails both with no password and with a wrong one; only the matching password
        // restores the files.
        Assert.Equal(BackupStatus.Failed, (await engine.RestoreAsync(backup.ArchivePath!, tmp.Path("none"))).Status);
        Assert.Equal(BackupStatus.Failed, (await engine.RestoreAsync(backup.ArchivePath!, tmp.Path("bad"), "wrong")).Status);
        var ok = await engine.RestoreAsync(backup.ArchivePath!, tmp.Path("out"), "pw");
        Assert.Equal(BackupStatus.Succeeded, ok.Status);
        Assert.Equal("top secret", File.ReadAllText(tmp.Path("out", "secret.txt")));
    }

    [Fact]
    public async Task Brotli_set_without_encryption_is_listed_and_selectively_restored()
    {
        using var tmp = new TempDir();
        tmp.Write("src/one.txt", "1");
        tmp.Write("src/two.txt", "2");
        var (engine, job) = NewJob(tmp);
        job.CompressionAlgorithm = CompressionAlgorithm.Brotli;
        var backup = await engine.RunAsync(job);

        // Brotli compression without encryption produces a high-compression container rather than
        // a zip, yet the catalog still lists its entries.
        Assert.True(HighCompressionContainer.IsHighCompression(backup.ArchivePath!));
        Assert.Equal(new[] { "one.txt", "two.txt" },
            new BackupCatalog().ListArchiveEntries(backup.ArchivePath!, null).Select(e => e.Path).Order());

        // Selective restore takes relative entry paths and writes only those, so one file is
        // counted.
        var r = await engine.RestoreSelectedAsync(backup.ArchivePath!, tmp.Path("out"), new[] { "two.txt" });
        Assert.Equal(1, r.FilesProcessed);
        Assert.True(File.Exists(tmp.Path("out", "two.txt")));
        Assert.False(File.Exists(tmp.Path("out", "one.txt")));
    }

    [Fact]
    public async Task Verify_detects_an_archive_whose_content_no_longer_matches_the_manifest()
    {
        using var tmp = new TempDir();
        tmp.Write("src/a.txt", "original");
        var (engine, job) = NewJob(tmp);
        var backup = await engine.RunAsync(job);
        var manifest = ReadManifest(backup);

        Assert.True(await engine.VerifyArchiveAsync(backup.ArchivePath!, manifest, null, null));
        // Replacing the entry with a hash that does not match the archived content makes
        // verification return false instead of throwing.
        manifest.Files[0] = new FileEntry { RelativePath = "a.txt", Sha256 = new string('0', 64) };
        Assert.False(await engine.VerifyArchiveAsync(backup.ArchivePath!, manifest, null, null));
    }

    [Fact]
    public async Task Run_fails_without_sources_without_password_or_with_a_password_that_does_not_match_its_hash()
    {
        using var tmp = new TempDir();
        tmp.Write("src/a.txt", "a");
        var (engine, job) = NewJob(tmp);

        // A job with no sources fails through its status rather than an exception.
        var noSources = new BackupJob { DestinationPath = tmp.Path("dst") };
        Assert.Equal(BackupStatus.Failed, (await engine.RunAsync(noSources)).Status);

        job.EncryptionEnabled = true;
        // With encryption enabled and no runtime password, the run fails with an error message
        // that names the password.
        Assert.Contains("password", (await engine.RunAsync(job)).ErrorMessage);

        job.EncryptionPasswordHash = AesEncryptor.HashPassword("right");
        job.RuntimePassword = "wrong";
        // A runtime password that does not verify against the stored hash puts an
        // UnauthorizedAccessException in Error and writes no file into the destination.
        var mismatch = await engine.RunAsync(job);
        Assert.IsType<UnauthorizedAccessException>(mismatch.Error);
        Assert.False(Directory.Exists(job.DestinationPath) && Directory.GetFiles(job.DestinationPath).Length > 0);
    }

    [Fact]
    public void Filter_modes_read_patterns_as_substring_glob_or_regex()
    {
        // Substring mode matches anywhere in the path without regard to case, so TEMP excludes
        // a\temp\x.txt.
        Assert.True(new FileFilter(["TEMP"], FileFilterMode.Substring).ShouldExclude(@"a\temp\x.txt"));
        var glob = new FileFilter(["**/*.log"], FileFilterMode.Glob);
        Assert.True(glob.ShouldExclude("deep/dir/app.log"));
        Assert.True(glob.ShouldExclude("app.log"));
        Assert.False(glob.ShouldExclude("app.log.txt"));
        // An invalid regex such as "(unclosed" is accepted by the constructor and excludes
        // nothing, not even its own text; valid patterns match without regard to case.
        var regex = new FileFilter([@"\.bak$", "(unclosed"], FileFilterMode.Regex);
        Assert.True(regex.ShouldExclude("x.BAK"));
        Assert.False(regex.ShouldExclude("(unclosed"));
        // An empty pattern list excludes nothing.
        Assert.False(new FileFilter([], FileFilterMode.Substring).ShouldExclude("anything"));
    }

    [Fact]
    public void Catalog_lists_sets_newest_first_and_skips_broken_manifests()
    {
        using var tmp = new TempDir();
        var catalog = new BackupCatalog();
        // A destination folder that does not exist lists no sets rather than throwing.
        Assert.Empty(catalog.ListBackupsAt(tmp.Path("missing")));

        var older = new BackupManifest { CreatedAt = DateTimeOffset.UtcNow.AddDays(-1) };
        var newer = new BackupManifest { CreatedAt = DateTimeOffset.UtcNow };
        tmp.Write("old.manifest.json", JsonSerializer.Serialize(older));
        tmp.Write("new.manifest.json", JsonSerializer.Serialize(newer));
        tmp.Write("new.wim", "image");
        // A manifest that is not valid JSON is skipped, so only two sets are listed.
        tmp.Write("broken.manifest.json", "{ not json");

        var sets = catalog.ListBackupsAt(tmp.Root);
        // Sets are ordered by CreatedAt, newest first.
        Assert.Equal(new[] { newer.SetId, older.SetId }, sets.Select(s => s.SetId));
        // The archive path follows the manifest's file name: new.wim sits next to
        // new.manifest.json and is returned, while for old, where no archive exists, the .obk name
        // is returned.
        Assert.Equal(tmp.Path("new.wim"), sets[0].ArchivePath);
        Assert.Equal(tmp.Path("old.obk"), sets[1].ArchivePath);
    }
}
