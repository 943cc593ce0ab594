/*
 * Backs up a job's source files into a zip archive, optionally wraps that zip in a Brotli
 * container and then encrypts it, and restores or verifies archives built that way. RunAsync
 * drives the whole pipeline. It validates the job and lists the files, optionally takes per-volume
 * shadow copies and rewrites paths into them, compares hashes against earlier manifests in the
 * destination folder to mark files Added, Modified or Unchanged, streams the zip, wraps it,
 * encrypts it, verifies it, writes a sidecar manifest, and finally applies retention. Restore and
 * verify peel the layers in reverse order (encryption header first, then the Brotli container)
 * into temp files that their finally blocks delete. Incremental and differential runs depend on
 * the sidecar manifests that earlier runs of the same job left in the same destination.
 */
using System.IO.Compression;
using System.Text.Json;
using OmniBackup.Core.Compression;
using OmniBackup.Core.Encryption;
using OmniBackup.Core.Hashing;
using OmniBackup.Core.Logging;
using OmniBackup.Core.Retention;
using OmniBackup.Core.Snapshots;

namespace OmniBackup.Core.Backup;

/// <summary>File-level backup engine. Streams sources into a zip archive, optionally via VSS snapshots.</summary>
public sealed class FileBackupEngine : IBackupEngine
{
    /// <summary>
    /// Shared by every call on this instance. Backup, restore and verify failures are reported here
    /// instead of being thrown.
    /// </summary>
    private readonly IAppLogger _logger;
    /// <summary>
    /// May be null. RunAsync then never attempts shadow copies, even when the job asks for them.
    /// </summary>
    private readonly IShadowCopyProvider? _shadowProvider;
    /// <summary>
    /// Built in the constructor with the same logger, and used only after a backup set is fully
    /// written.
    /// </summary>
    private readonly RetentionService _retention;

    /// <summary>
    /// The shadow provider is optional, so an engine built without one always reads the live files.
    /// </summary>
    public FileBackupEngine(IAppLogger logger, IShadowCopyProvider? shadowProvider = null)
    {
        _logger = logger;
        _shadowProvider = shadowProvider;
        _retention = new RetentionService(logger);
    }

    public string EngineName => "OmniBackup.FileEngine";

    /// <summary>
    /// Accepts four backup types. Full and FileLevel both count as full-level baselines when
    /// parents are looked up.
    /// </summary>
    public bool Supports(BackupType type) => type is BackupType.Full or BackupType.Incremental or BackupType.Differential or BackupType.FileLevel;

    /// <summary>
    /// Turns every outcome into a BackupResult rather than throwing. Cancellation gives Cancelled,
    /// and any other exception gives Failed. Validation errors are thrown inside the try, so they
    /// also become Failed. The finally block clears job.RuntimePassword on every path, so a caller
    /// must supply the password again before the next encrypted run.
    /// </summary>
    public async Task<BackupResult> RunAsync(BackupJob job, IProgress<BackupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // UTC start used only to compute the reported duration. The archive name uses local time
        // instead.
        var started = DateTimeOffset.UtcNow;
        _logger.Info($"Starting backup job '{job.Name}' (type={job.Type}, sources={job.Sources.Count}, vss={job.UseVolumeShadowCopy}, encrypt={job.EncryptionEnabled}).");

        // Every snapshot session created is kept here, so the finally block can dispose it even
        // when a later step throws.
        var sessions = new List<ShadowCopySession>();
        BackupResult result;
        // Set once the archive file is opened and cleared once its manifest is written.
        string? unfinishedArchive = null;

        try
        {
            // The checks run in order and the first one that fails ends the run as a Failed
            // result.
            if (job.Sources.Count == 0)
                throw new InvalidOperationException("Backup job has no source paths.");
            if (string.IsNullOrWhiteSpace(job.DestinationPath))
                throw new InvalidOperationException("Backup job has no destination path.");
            // An encrypted job needs the password at run time, because only a hash of it may be
            // saved with the job.
            if (job.EncryptionEnabled && string.IsNullOrEmpty(job.RuntimePassword))
                throw new InvalidOperationException("Encryption is enabled but no runtime password was supplied.");
            // Checked only when a hash is saved. With no saved hash, any non-empty runtime
            // password is accepted.
            if (job.EncryptionEnabled && !string.IsNullOrEmpty(job.EncryptionPasswordHash)
                && !AesEncryptor.VerifyPassword(job.RuntimePassword!, job.EncryptionPasswordHash!))
                throw new UnauthorizedAccessException("Encryption password does not match the saved hash for this job.");

            // Creating the folder first lets the free-space check and the manifest search below
            // run against a folder that exists. This is a no-op if it already exists.
            Directory.CreateDirectory(job.DestinationPath);

            // ---- 1. Resolve source files -------------------------------------
            progress?.Report(new BackupProgress { Stage = "Estimating", CurrentFile = "Scanning sources..." });
            // EnumerateSourceFiles is a lazy iterator. ToList forces the whole directory scan
            // here, so the size sum, the file count and the archive loop all use the same list.
            var sourceFiles = EnumerateSourceFiles(job).ToList();
            // This is the sum of uncompressed source sizes. It feeds the free-space estimate and
            // the progress totals.
            long totalBytes = sourceFiles.Sum(f => f.Length);
            // Throws IOException when the drive is short of space, which ends the run as Failed
            // before any archive file exists.
            EnsureDestinationHasSpace(job.DestinationPath, totalBytes);

            // VSS: per-volume snapshots + path translation. We snapshot the volume that holds each source —
            // that way every source on a different drive gets its own snapshot, instead of the entire backup
            // failing when one source ends up on C: while another is on E:.
            Dictionary<string, string>? volumeMapping = null;
            // All three must hold: the job asks for it, a provider exists and reports itself
            // available, and the OS is Windows.
            if (job.UseVolumeShadowCopy && _shadowProvider?.IsAvailable == true && OperatingSystem.IsWindows())
            {
                // Keys are volume roots and values are snapshot mount points. A volume whose
                // snapshot failed is missing from the map, so its files are read live.
                volumeMapping = await CreateShadowsAsync(sourceFiles, sessions, cancellationToken).ConfigureAwait(false);
                if (volumeMapping.Count > 0)
                    sourceFiles = sourceFiles.Select(f => (TranslateRoot(f.RootSource, volumeMapping), TranslatePath(f.Path, volumeMapping), f.Length)).ToList();
            }

            // ---- 2. Plan archive output --------------------------------------
            var setId = Guid.NewGuid();
            // Local time is used because this value becomes the visible date and time in the
            // archive name.
            var setStarted = DateTimeOffset.Now;
            // The default name includes the full set GUID, so two runs never collide. A custom
            // template may not include it.
            var archiveName = BuildArchiveName(job, setStarted, setId);
            // Replaces the final ".obk" extension. For example, X.obk gives the sidecar name
            // X.manifest.json, which is the pattern FindLatestSetId and LoadPreviousIndex search
            // for.
            var manifestName = Path.ChangeExtension(archiveName, ".manifest.json");
            var archivePath = Path.Combine(job.DestinationPath, archiveName);
            var manifestPath = Path.Combine(job.DestinationPath, manifestName);
            // The working archive is either the final .obk (if no encryption) or <final>.raw which gets
            // encrypted to the final name only after the zip finishes.
            var workingArchive = job.EncryptionEnabled ? archivePath + ".raw" : archivePath;

            // Incremental runs take the newest earlier set of this job of any type as parent.
            // Differential runs take the newest Full or FileLevel set. Other types have no parent.
            var manifest = new BackupManifest
            {
                JobId = job.Id,
                SetId = setId,
                Type = job.Type,
                Compression = job.Compression,
                Encrypted = job.EncryptionEnabled,
                ParentSetId = job.Type == BackupType.Incremental
                    ? FindLatestSetId(job.DestinationPath, job.Id, fullOnly: false)
                    : job.Type == BackupType.Differential
                        ? FindLatestSetId(job.DestinationPath, job.Id, fullOnly: true)
                        : null
            };

            // Without a parent the index stays empty, so every file is marked Added and written.
            // Differential runs build the index from the last full-level set only.
            var previousIndex = manifest.ParentSetId != null
                ? LoadPreviousIndex(job.DestinationPath, job.Id, useFullBaseline: job.Type == BackupType.Differential)
                : new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);

            // Counts bytes written to the zip plus the lengths of unchanged files that were
            // skipped.
            long processedBytes = 0;
            // Counts every file attempted, including files later skipped for hash or read errors.
            int runningCount = 0;

            // ---- 3. Stream into zip ------------------------------------------
            using (var zip = new ZipArchiveWriter(workingArchive, MapLevel(job.Compression)))
            {
                // The final path is stored rather than the working one, so the finally block can
                // derive every working-file name from it if the run stops before the manifest is
                // written.
                unfinishedArchive = archivePath;
                foreach (var (rootSrc, fullPath, length) in sourceFiles)
                {
                    // Cancellation is checked between files. The throw disposes the zip writer,
                    // then the finally block deletes the partial archive files.
                    cancellationToken.ThrowIfCancellationRequested();
                    runningCount++;

                    // The live root, before snapshot translation, so manifest entries and entry
                    // names never contain snapshot mount paths.
                    var destRoot = volumeMapping is null ? rootSrc : ReverseTranslateRoot(rootSrc, volumeMapping);
                    // Both arguments are in the same namespace (live or snapshot), so the result
                    // matches the live relative path. With several sources, root C:\Data and
                    // a/b.txt become the entry C/Data/a/b.txt.
                    var rel = Path.GetRelativePath(rootSrc, fullPath).Replace('\\', '/');
                    // With several sources the entry keeps the source's full path (drive colon dropped), so
                    // files at the same relative path under two sources stay apart.
                    if (job.Sources.Count > 1)
                        rel = Path.Combine(destRoot, rel).Replace(":", "").Replace('\\', '/').TrimStart('/');

                    // The current file is not finished yet, so the processed count is one less
                    // than runningCount.
                    progress?.Report(new BackupProgress
                    {
                        CurrentFile = rel,
                        BytesProcessed = processedBytes,
                        TotalBytes = totalBytes,
                        FilesProcessed = runningCount - 1,
                        TotalFiles = sourceFiles.Count,
                        Stage = "Archiving"
                    });

                    string hash;
                    // The file is read once to hash it and once more to zip it. If hashing fails,
                    // the file is left out of both the archive and the manifest.
                    try { hash = Sha256Hasher.HashFile(fullPath); }
                    catch (Exception ex)
                    {
                        _logger.Warn($"Skipped (hash failed): {fullPath} — {ex.Message}");
                        continue;
                    }

                    // Incremental: skip when the file + hash exactly match the prior set.
                    // Differential: skip when the file + hash exactly match the last full-level set.
                    FileEntryStatus status;
                    // The lookup is case-insensitive on the relative path. A match with the same
                    // hash is Unchanged. A match with a different hash is Modified. No match is
                    // Added.
                    if (previousIndex.TryGetValue(rel, out var prev) && prev.Sha256 == hash)
                    {
                        // An unchanged file is recorded but not stored again. Its ArchivePath
                        // points at the entry in the earlier set, and its length still counts
                        // toward the processed bytes.
                        if (job.Type == BackupType.Incremental || job.Type == BackupType.Differential)
                        {
                            manifest.Files.Add(new FileEntry
                            {
                                RelativePath = rel, SourceRoot = destRoot, Size = length,
                                LastWriteTime = SafeLastWrite(fullPath), Sha256 = hash,
                                Status = FileEntryStatus.Unchanged, ArchivePath = prev.ArchivePath
                            });
                            processedBytes += length;
                            continue;
                        }
                        status = FileEntryStatus.Unchanged;
                    }
                    else
                        status = previousIndex.ContainsKey(rel) ? FileEntryStatus.Modified : FileEntryStatus.Added;

                    try
                    {
                        // The processed bytes grow by whatever AddFile reports. The manifest entry
                        // is added only after AddFile returns without throwing.
                        var written = zip.AddFile(fullPath, rel);
                        processedBytes += written;
                        manifest.Files.Add(new FileEntry
                        {
                            RelativePath = rel, SourceRoot = destRoot, Size = length,
                            LastWriteTime = SafeLastWrite(fullPath), Sha256 = hash,
                            Status = status, ArchivePath = rel
                        });
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be read gets no manifest entry, but the run goes on
                        // with the next file.
                        _logger.Warn($"Skipped (read failed): {fullPath} — {ex.Message}");
                    }
                }

                // Both totals are set before serialization, so the embedded copy and the sidecar
                // agree on them.
                manifest.TotalBytes = processedBytes;
                // Counts manifest entries: added, modified and unchanged files, but not skipped
                // ones.
                manifest.FileCount = manifest.Files.Count;

                // Embed the manifest inside the archive too.
                var manifestJsonForArchive = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
                // The "__" prefix makes restore and verify skip this entry. This copy is written
                // before verification, so it never holds the Verified result.
                zip.AddText("__manifest.json", manifestJsonForArchive);
            }

            // ---- 3.5 Optional second-pass compression (Brotli SmallestSize) -
            // Wraps the .zip in the OBK2 Brotli container. Encryption (below) sees the wrapped form as opaque.
            if (job.CompressionAlgorithm == CompressionAlgorithm.Brotli)
            {
                // This runs after the zip writer is disposed, so the wrapper reads a complete zip.
                progress?.Report(new BackupProgress { Stage = "Compressing", CurrentFile = "Brotli (SmallestSize)..." });
                // The suffix is appended to the working name. That gives X.obk.obk2 without
                // encryption and X.obk.raw.obk2 with it, matching the leftovers the finally block
                // deletes.
                var wrappedPath = workingArchive + ".obk2";
                HighCompressionContainer.Wrap(workingArchive, wrappedPath);
                // Only the wrapped file survives, and every later step uses it as the working
                // archive.
                File.Delete(workingArchive);
                workingArchive = wrappedPath;
            }

            // ---- 4. Optional encryption-wrap ---------------------------------
            if (job.EncryptionEnabled)
            {
                // The byte and file totals repeat the archiving totals, so a progress bar stays
                // full during this stage.
                progress?.Report(new BackupProgress { Stage = "Encrypting", CurrentFile = Path.GetFileName(archivePath), TotalBytes = totalBytes, BytesProcessed = processedBytes, TotalFiles = sourceFiles.Count, FilesProcessed = runningCount });
                // Writes the final .obk from the working file and deletes the working file,
                // whether encryption succeeds or not.
                EncryptAndReplace(workingArchive, archivePath, job.RuntimePassword!);
            }
            else
            {
                // Without encryption, the working name differs from the final one only when the
                // Brotli wrap renamed it.
                if (workingArchive != archivePath)
                {
                    // An existing file with the final name is replaced, because File.Move here
                    // does not overwrite.
                    if (File.Exists(archivePath)) File.Delete(archivePath);
                    File.Move(workingArchive, archivePath);
                }
            }

            // ---- 5. Verify post-write (re-hash inside the archive) -----------
            if (job.VerifyAfterBackup)
            {
                // Runs against the final file, so it checks every layer that was applied.
                progress?.Report(new BackupProgress { Stage = "Verifying", CurrentFile = Path.GetFileName(archivePath) });
                // A failed check does not fail the backup. It is only recorded in the sidecar
                // manifest. The runtime password is still set here because it is cleared only in
                // the finally block.
                manifest.Verified = await VerifyArchiveAsync(archivePath, manifest, job.RuntimePassword, progress, cancellationToken).ConfigureAwait(false);
                // The timestamp is set only when verification passed, and left null otherwise.
                manifest.VerifiedAt = manifest.Verified == true ? DateTimeOffset.UtcNow : null;
            }

            // ---- 6. Persist manifest (sidecar + already embedded in archive) -
            await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }), cancellationToken).ConfigureAwait(false);
            // Once the sidecar exists the set counts as complete. A later retention error still
            // gives a Failed result, but this archive is kept.
            unfinishedArchive = null;

            // ---- 7. Retention ------------------------------------------------
            if (job.Retention.AutoApply)
            {
                // Runs after the new set exists, so the retention service can see it together with
                // the older sets.
                var removed = _retention.Apply(job);
                if (removed > 0) _logger.Info($"Retention removed {removed} old backup set(s).");
            }

            // Covers every stage, from validation through retention.
            var duration = DateTimeOffset.UtcNow - started;
            _logger.Info($"Backup '{job.Name}' completed: {manifest.FileCount} files, {processedBytes:N0} bytes, {duration.TotalSeconds:F1}s.");

            // Succeeded even when the verify step recorded a mismatch. Callers must read the
            // manifest to see that.
            result = new BackupResult
            {
                Status = BackupStatus.Succeeded,
                JobId = job.Id,
                SetId = setId,
                ArchivePath = archivePath,
                ManifestPath = manifestPath,
                BytesProcessed = processedBytes,
                FilesProcessed = manifest.FileCount,
                Duration = duration
            };
        }
        catch (OperationCanceledException)
        {
            // The partial archive files are removed by the finally block that follows.
            _logger.Warn($"Backup '{job.Name}' cancelled.");
            // Has no SetId or paths, because no complete set exists.
            result = new BackupResult { Status = BackupStatus.Cancelled, JobId = job.Id, Duration = DateTimeOffset.UtcNow - started };
        }
        catch (Exception ex)
        {
            // The exception is kept on the result as well as logged, so callers can inspect it.
            _logger.Error($"Backup '{job.Name}' failed.", ex);
            result = new BackupResult { Status = BackupStatus.Failed, JobId = job.Id, Duration = DateTimeOffset.UtcNow - started, Error = ex, ErrorMessage = ex.Message };
        }
        finally
        {
            // A run that stopped before its manifest was written leaves neither archive nor working files.
            if (unfinishedArchive != null)
                foreach (var leftover in new[] { unfinishedArchive, unfinishedArchive + ".raw", unfinishedArchive + ".obk2", unfinishedArchive + ".raw.obk2", Path.ChangeExtension(unfinishedArchive, ".manifest.json") })
                    try { File.Delete(leftover); } catch { }
            // Each session is disposed in its own try, so one failed cleanup does not stop the
            // others.
            foreach (var s in sessions)
            {
                // Runs after the archive work is done, so snapshots live until every file has been
                // read.
                try { await s.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex) { _logger.Warn($"Shadow cleanup failed: {ex.Message}"); }
            }
            // Wipe the in-memory password copy.
            job.RuntimePassword = null;
        }

        // Every path through the try or a catch has assigned the result by this point.
        return result;
    }

    // ---------------------------------------------------------------- restore

    public async Task<BackupResult> RestoreAsync(string archivePath, string restoreTargetRoot, string? encryptionPassword = null, IProgress<BackupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Restores every entry of one archive into the target folder, overwriting files with the
        // same path.
        var started = DateTimeOffset.UtcNow;
        // Tracked outside the try, so the finally block can delete whichever temp files were
        // created.
        string? tempDecrypted = null;
        string? tempUnwrapped = null;
        try
        {
            // Restore writes into this folder, and OutputPath refuses any entry that would land
            // outside it.
            Directory.CreateDirectory(restoreTargetRoot);
            var sourceArchive = archivePath;

            // Step 1: decrypt (outermost layer) → temp .raw file
            if (IsEncrypted(archivePath))
            {
                // Encryption is detected from the file header, so the password is demanded only
                // for encrypted archives.
                if (string.IsNullOrEmpty(encryptionPassword))
                    throw new InvalidOperationException("This archive is encrypted; a password is required.");
                progress?.Report(new BackupProgress { Stage = "Decrypting", CurrentFile = Path.GetFileName(archivePath) });
                // The name includes a random GUID, so concurrent restores do not share temp files.
                tempDecrypted = Path.Combine(Path.GetTempPath(), $"obk-restore-{Guid.NewGuid():N}.zip");
                // These using declarations close both streams at the end of the if block. The
                // decrypted file is therefore complete before it is read below.
                using var src = new FileStream(archivePath, FileMode.Open, FileAccess.Read);
                using var dst = new FileStream(tempDecrypted, FileMode.Create, FileAccess.Write);
                // Uses the stored header, not any job setting, so this works without the job that
                // wrote the archive.
                AesEncryptor.DecryptStream(src, dst, encryptionPassword!);
                sourceArchive = tempDecrypted;
            }
            // Step 2: unwrap OBK2/Brotli → temp plain zip
            if (HighCompressionContainer.IsHighCompression(sourceArchive))
            {
                // The Brotli check runs on the decrypted output, which reverses the backup order
                // of wrap first, then encrypt.
                progress?.Report(new BackupProgress { Stage = "Unwrapping", CurrentFile = Path.GetFileName(archivePath) });
                tempUnwrapped = Path.Combine(Path.GetTempPath(), $"obk-unzip-{Guid.NewGuid():N}.zip");
                // Writes a plain zip into another temp file, which the finally block also deletes.
                HighCompressionContainer.Unwrap(sourceArchive, tempUnwrapped);
                sourceArchive = tempUnwrapped;
            }

            // Opened with shared read access, so other readers of the same file are not blocked.
            await using var fs = new FileStream(sourceArchive, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var archive = new ZipArchive(fs, ZipArchiveMode.Read);

            // Sums every entry, including the embedded manifest, so the processed total can end
            // slightly below this figure.
            long total = archive.Entries.Sum(e => e.Length);
            long processed = 0;
            int counter = 0;

            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The embedded manifest is skipped because it is not a backed-up file.
                if (entry.FullName.StartsWith("__")) continue; // skip embedded manifest
                // Counts only restored entries, which gives the FilesProcessed value in the
                // result.
                counter++;
                progress?.Report(new BackupProgress
                {
                    CurrentFile = entry.FullName,
                    BytesProcessed = processed,
                    TotalBytes = total,
                    FilesProcessed = counter - 1,
                    TotalFiles = archive.Entries.Count,
                    Stage = "Restoring"
                });

                // Throws IOException for an entry that escapes the target. That ends the whole
                // restore as Failed, and files already written stay in place.
                var outPath = OutputPath(restoreTargetRoot, entry.FullName);
                var parent = Path.GetDirectoryName(outPath);
                // Entry names may hold folders, so the parent folder is created before the file is
                // written.
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

                // Both streams are disposed at the end of each iteration, so each file is closed
                // before the next one starts.
                await using var src = entry.Open();
                await using var dst = new FileStream(outPath, FileMode.Create, FileAccess.Write);
                await src.CopyToAsync(dst, cancellationToken).ConfigureAwait(false);
                // Counts uncompressed entry lengths, matching how the total was computed.
                processed += entry.Length;
            }

            // Has no JobId or SetId, because the archive is opened without its job.
            return new BackupResult { Status = BackupStatus.Succeeded, BytesProcessed = processed, FilesProcessed = counter, Duration = DateTimeOffset.UtcNow - started };
        }
        catch (Exception ex)
        {
            // Any failure, including a wrong password or a corrupt layer, ends up here.
            _logger.Error("Restore failed.", ex);
            return new BackupResult { Status = BackupStatus.Failed, Duration = DateTimeOffset.UtcNow - started, Error = ex, ErrorMessage = ex.Message };
        }
        finally
        {
            // Temp files are deleted even on failure. Delete errors are ignored, so cleanup cannot
            // hide the result.
            if (tempDecrypted != null && File.Exists(tempDecrypted)) { try { File.Delete(tempDecrypted); } catch { } }
            if (tempUnwrapped != null && File.Exists(tempUnwrapped)) { try { File.Delete(tempUnwrapped); } catch { } }
        }
    }

    /// <summary>Restore only the selected entries from an archive (tri-state selection from the UI).</summary>
    public async Task<BackupResult> RestoreSelectedAsync(string archivePath, string restoreTargetRoot, IReadOnlyList<string> selectedPaths, string? encryptionPassword = null, IProgress<BackupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // An empty selection means the whole archive, handled by the full restore.
        if (selectedPaths.Count == 0) return await RestoreAsync(archivePath, restoreTargetRoot, encryptionPassword, progress, cancellationToken).ConfigureAwait(false);

        // Matching ignores case. Selected paths must use forward slashes, because entry names are
        // compared after backslashes are turned into slashes.
        var selected = new HashSet<string>(selectedPaths, StringComparer.OrdinalIgnoreCase);
        var started = DateTimeOffset.UtcNow;
        string? tempDecrypted = null;
        string? tempUnwrapped = null;
        try
        {
            Directory.CreateDirectory(restoreTargetRoot);
            var sourceArchive = archivePath;
            if (IsEncrypted(archivePath))
            {
                // Same layer order as the full restore: decrypt first, then unwrap.
                if (string.IsNullOrEmpty(encryptionPassword)) throw new InvalidOperationException("This archive is encrypted; a password is required.");
                progress?.Report(new BackupProgress { Stage = "Decrypting", CurrentFile = Path.GetFileName(archivePath) });
                tempDecrypted = Path.Combine(Path.GetTempPath(), $"obk-sel-{Guid.NewGuid():N}.zip");
                // The using blocks close both streams before the decrypted file is read.
                using (var src = new FileStream(archivePath, FileMode.Open, FileAccess.Read))
                using (var dst = new FileStream(tempDecrypted, FileMode.Create, FileAccess.Write))
                    AesEncryptor.DecryptStream(src, dst, encryptionPassword!);
                sourceArchive = tempDecrypted;
            }
            if (HighCompressionContainer.IsHighCompression(sourceArchive))
            {
                progress?.Report(new BackupProgress { Stage = "Unwrapping", CurrentFile = Path.GetFileName(archivePath) });
                tempUnwrapped = Path.Combine(Path.GetTempPath(), $"obk-sel-unzip-{Guid.NewGuid():N}.zip");
                HighCompressionContainer.Unwrap(sourceArchive, tempUnwrapped);
                sourceArchive = tempUnwrapped;
            }
            await using var fs = new FileStream(sourceArchive, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var archive = new ZipArchive(fs, ZipArchiveMode.Read);
            // Filters before counting, so progress totals cover only the selected entries.
            var entries = archive.Entries.Where(e => !e.FullName.StartsWith("__") && selected.Contains(e.FullName.Replace('\\', '/'))).ToList();
            // The byte total covers only the selected entries.
            long total = entries.Sum(e => e.Length);
            long processed = 0;
            int counter = 0;
            foreach (var entry in entries)
            {
                // Checked before each entry, so a cancel stops the restore between files.
                cancellationToken.ThrowIfCancellationRequested();
                counter++;
                progress?.Report(new BackupProgress { Stage = "Restoring", CurrentFile = entry.FullName, BytesProcessed = processed, TotalBytes = total, FilesProcessed = counter - 1, TotalFiles = entries.Count });
                // Uses the same containment check as the full restore, so a selected entry cannot
                // escape the target.
                var outPath = OutputPath(restoreTargetRoot, entry.FullName);
                // Falls back to the target root when the output path has no directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(outPath) ?? restoreTargetRoot);
                await using var src = entry.Open();
                await using var dst = new FileStream(outPath, FileMode.Create, FileAccess.Write);
                // Each selected entry overwrites any existing file at its output path.
                await src.CopyToAsync(dst, cancellationToken).ConfigureAwait(false);
                processed += entry.Length;
            }
            // Counts only the selected entries that were written.
            return new BackupResult { Status = BackupStatus.Succeeded, BytesProcessed = processed, FilesProcessed = counter, Duration = DateTimeOffset.UtcNow - started };
        }
        catch (Exception ex)
        {
            // Cancellation also lands here, as a Failed result rather than Cancelled.
            _logger.Error("Selective restore failed.", ex);
            return new BackupResult { Status = BackupStatus.Failed, Duration = DateTimeOffset.UtcNow - started, Error = ex, ErrorMessage = ex.Message };
        }
        finally
        {
            // Deletes the decrypted and unwrapped temp files, if they exist, whether the restore
            // succeeded or failed.
            if (tempDecrypted != null && File.Exists(tempDecrypted)) { try { File.Delete(tempDecrypted); } catch { } }
            if (tempUnwrapped != null && File.Exists(tempUnwrapped)) { try { File.Delete(tempUnwrapped); } catch { } }
        }
    }

    /// <summary>Restore a full + differential/incremental chain in order.</summary>
    public async Task<BackupResult> RestoreChainAsync(IReadOnlyList<string> archivePaths, string restoreTargetRoot, string? encryptionPassword = null, IProgress<BackupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Each successive set overwrites the previous one — incremental semantics.
        var started = DateTimeOffset.UtcNow;
        // Sums across all sets, so a file restored by several sets counts once per set.
        long totalBytes = 0;
        int totalFiles = 0;
        // Order matters: the caller must pass the full set first and later sets oldest to newest.
        // Each restore overwrites files from the sets before it. Files deleted between sets are
        // not removed.
        for (int i = 0; i < archivePaths.Count; i++)
        {
            // The callbacks may run after the loop moved on, so they read this iteration's own number.
            var setNumber = i + 1;
            // Progress<T> raises its handler later, on a captured context or the thread pool. That
            // is why each set's number is copied into setNumber before the callback is built.
            var innerProgress = progress is null ? null : new Progress<BackupProgress>(p =>
            {
                progress.Report(new BackupProgress
                {
                    Stage = $"체인 [{setNumber}/{archivePaths.Count}] {p.Stage}",
                    CurrentFile = p.CurrentFile,
                    BytesProcessed = p.BytesProcessed,
                    TotalBytes = p.TotalBytes,
                    FilesProcessed = p.FilesProcessed,
                    TotalFiles = p.TotalFiles
                });
            });
            // Every set in the chain uses the same password.
            var r = await RestoreAsync(archivePaths[i], restoreTargetRoot, encryptionPassword, innerProgress, cancellationToken).ConfigureAwait(false);
            // Stops at the first set that does not succeed and returns that set's own result. The
            // totals gathered so far are dropped.
            if (r.Status != BackupStatus.Succeeded) return r;
            totalBytes += r.BytesProcessed;
            totalFiles += r.FilesProcessed;
        }
        // The duration covers the whole chain, not just the last set.
        return new BackupResult { Status = BackupStatus.Succeeded, BytesProcessed = totalBytes, FilesProcessed = totalFiles, Duration = DateTimeOffset.UtcNow - started };
    }

    /// <summary>Re-hash every file inside the archive; return false if any mismatches the manifest.</summary>
    public async Task<bool> VerifyArchiveAsync(string archivePath, BackupManifest manifest, string? password, IProgress<BackupProgress>? progress, CancellationToken cancellationToken = default)
    {
        // Re-hashes archive entries against the manifest's SHA-256 values and returns false on the
        // first mismatch or on any exception.
        string? tempDecrypted = null;
        string? tempUnwrapped = null;
        try
        {
            var sourceArchive = archivePath;
            if (IsEncrypted(archivePath))
            {
                // With no password, an encrypted archive is logged and reported as passed, not as
                // failed.
                if (string.IsNullOrEmpty(password)) { _logger.Warn($"검증 스킵 (암호화 아카이브에 비밀번호 없음): {Path.GetFileName(archivePath)}"); return true; }
                tempDecrypted = Path.Combine(Path.GetTempPath(), $"obk-verify-{Guid.NewGuid():N}.zip");
                using var src = new FileStream(archivePath, FileMode.Open, FileAccess.Read);
                using var dst = new FileStream(tempDecrypted, FileMode.Create, FileAccess.Write);
                AesEncryptor.DecryptStream(src, dst, password);
                sourceArchive = tempDecrypted;
            }
            // Same layer order as restore: decrypt first, then unwrap the Brotli container.
            if (HighCompressionContainer.IsHighCompression(sourceArchive))
            {
                tempUnwrapped = Path.Combine(Path.GetTempPath(), $"obk-verify-unzip-{Guid.NewGuid():N}.zip");
                HighCompressionContainer.Unwrap(sourceArchive, tempUnwrapped);
                sourceArchive = tempUnwrapped;
            }

            await using var fs = new FileStream(sourceArchive, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var archive = new ZipArchive(fs, ZipArchiveMode.Read);
            // ToDictionary throws on duplicate keys. Two manifest paths that differ only in case
            // or slash direction end in the catch and give false.
            var expected = manifest.Files.ToDictionary(f => f.RelativePath.Replace('\\', '/'), f => f.Sha256, StringComparer.OrdinalIgnoreCase);

            int verified = 0;
            // Counts entries other than "__" ones, which sets the verify progress total.
            int total = archive.Entries.Count(e => !e.FullName.StartsWith("__"));
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (entry.FullName.StartsWith("__")) continue;
                progress?.Report(new BackupProgress { Stage = "Verifying", CurrentFile = entry.FullName, FilesProcessed = verified, TotalFiles = total });
                // An archive entry missing from the manifest is not checked. Unchanged manifest
                // entries have no archive entry at all, so they are never checked either.
                if (!expected.TryGetValue(entry.FullName.Replace('\\', '/'), out var expectedHash)) continue;
                using var s = entry.Open();
                var actualHash = Sha256Hasher.HashStream(s);
                // Compares hex strings ignoring case, so upper-case and lower-case hash text are
                // equal.
                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    // Logs only the first eight characters of each hash.
                    _logger.Warn($"해시 불일치: {entry.FullName} (expected={expectedHash.Substring(0,8)}… actual={actualHash.Substring(0,8)}…)");
                    return false;
                }
                // Used only for progress reports, not in the result.
                verified++;
            }
            return true;
        }
        catch (Exception ex)
        {
            // Decryption, unwrap and read errors all count as failed verification.
            _logger.Warn("검증 중 예외: " + ex.Message);
            return false;
        }
        finally
        {
            if (tempDecrypted != null && File.Exists(tempDecrypted)) { try { File.Delete(tempDecrypted); } catch { } }
            if (tempUnwrapped != null && File.Exists(tempUnwrapped)) { try { File.Delete(tempUnwrapped); } catch { } }
        }
    }

    /// <summary>Where an entry is restored; an entry name that leads out of the restore folder is refused.</summary>
    private static string OutputPath(string restoreTargetRoot, string entryName)
    {
        // The root is made absolute first, so the prefix check compares like with like.
        var root = Path.GetFullPath(restoreTargetRoot);
        // The trailing separator keeps a sibling folder from passing the check. For example, with
        // root C:\Restore, the path C:\Restore2\x does not start with C:\Restore\.
        if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments. For example, the entry ../x.txt resolves to the
        // folder above the root and is refused.
        var outPath = Path.GetFullPath(Path.Combine(root, entryName));
        if (!outPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"Archive entry '{entryName}' lies outside the restore folder.");
        return outPath;
    }

    /// <summary>
    /// An archive counts as encrypted only when its first four bytes are the ASCII letters OBKE.
    /// </summary>
    private static bool IsEncrypted(string archivePath)
    {
        try
        {
            using var fs = new FileStream(archivePath, FileMode.Open, FileAccess.Read);
            Span<byte> magic = stackalloc byte[4];
            // A file shorter than four bytes, or one that cannot be opened, is treated as not
            // encrypted.
            if (fs.Read(magic) != 4) return false;
            return magic[0] == 'O' && magic[1] == 'B' && magic[2] == 'K' && magic[3] == 'E';
        }
        catch { return false; }
    }

    // ----------------------------------------------------------------- helpers

    private static void EncryptAndReplace(string workingArchive, string finalArchive, string password)
    {
        // Both streams close before the finally block runs, so the working file can be deleted.
        try
        {
            using var input = new FileStream(workingArchive, FileMode.Open, FileAccess.Read);
            using var output = new FileStream(finalArchive, FileMode.Create, FileAccess.Write);
            AesEncryptor.EncryptStream(input, output, password);
        }
        finally
        {
            // The working file is deleted even when encryption throws. A partial final file is
            // left for RunAsync's cleanup to remove.
            if (File.Exists(workingArchive)) File.Delete(workingArchive);
        }
    }

    /// <summary>
    /// Only an IOException from the space check propagates. Other errors skip the check.
    /// </summary>
    private static void EnsureDestinationHasSpace(string destinationPath, long requiredBytes)
    {
        try
        {
            // Uses the destination's path root as the drive to check.
            var root = Path.GetPathRoot(Path.GetFullPath(destinationPath));
            // A path with no root cannot be checked, so it is allowed through.
            if (string.IsNullOrEmpty(root)) return;
            var drive = new DriveInfo(root);
            // A drive that is not ready is also allowed through.
            if (!drive.IsReady) return;
            // NTFS overhead is small but compression may expand incompressible data slightly. 5% headroom.
            var required = (long)(requiredBytes * 1.05);
            // The message reports both the free and the required figures in MB.
            if (drive.AvailableFreeSpace < required)
                throw new IOException($"Destination '{destinationPath}' has only {drive.AvailableFreeSpace / 1024.0 / 1024.0:F1} MB free; " +
                    $"job estimated to need {required / 1024.0 / 1024.0:F1} MB.");
        }
        catch (IOException) { throw; }
        catch { /* DriveInfo can fail on UNC/network paths — don't block on that */ }
    }

    /// <summary>
    /// Creates at most one snapshot per distinct volume root of the sources. It returns only the
    /// volumes that got a usable mount point.
    /// </summary>
    private async Task<Dictionary<string, string>> CreateShadowsAsync(
        List<(string RootSource, string Path, long Length)> sources,
        List<ShadowCopySession> sessions,
        CancellationToken cancellationToken)
    {
        var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each root is made absolute before taking its path root, so relative sources map to the
        // right volume.
        var volumes = sources.Select(s => Path.GetPathRoot(Path.GetFullPath(s.RootSource)) ?? string.Empty)
                             .Where(v => !string.IsNullOrEmpty(v))
                             .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var volume in volumes)
        {
            try
            {
                var session = await _shadowProvider!.CreateAsync(volume, cancellationToken).ConfigureAwait(false);
                // A session is kept for disposal even when it is not usable for mapping.
                sessions.Add(session);
                // The mapping is used only when the session has both a mount point and a non-empty
                // shadow id.
                if (!string.IsNullOrEmpty(session.SnapshotMountPoint) && session.ShadowId != Guid.Empty)
                {
                    mapping[volume] = session.SnapshotMountPoint;
                    _logger.Info($"VSS: '{volume}' → '{session.SnapshotMountPoint}'");
                }
            }
            catch (Exception ex)
            {
                // A failed snapshot leaves that volume out of the map, so its files are read live.
                _logger.Warn($"VSS unavailable for volume '{volume}' — falling back to live read: {ex.Message}");
            }
        }
        return mapping;
    }

    /// <summary>
    /// Rewrites a live path into the first snapshot whose volume prefix it starts with. A path that
    /// matches no volume is returned unchanged.
    /// </summary>
    private static string TranslatePath(string path, Dictionary<string, string> mapping)
    {
        foreach (var (live, shadow) in mapping)
            if (path.StartsWith(live, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(shadow, path.Substring(live.Length).TrimStart('\\'));
        return path;
    }

    /// <summary>
    /// Looks up the volume of the absolute root. An unmapped root is returned as given, not in its
    /// full form.
    /// </summary>
    private static string TranslateRoot(string root, Dictionary<string, string> mapping)
    {
        var full = Path.GetFullPath(root);
        var drive = Path.GetPathRoot(full) ?? string.Empty;
        if (!string.IsNullOrEmpty(drive) && mapping.TryGetValue(drive, out var shadow))
            return Path.Combine(shadow, full.Substring(drive.Length).TrimStart('\\'));
        return root;
    }

    /// <summary>
    /// Inverse of TranslateRoot. For example, mount point S with the relative part Data goes back
    /// to C:\Data.
    /// </summary>
    private static string ReverseTranslateRoot(string translatedRoot, Dictionary<string, string> mapping)
    {
        foreach (var (drive, shadow) in mapping)
            if (translatedRoot.StartsWith(shadow, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(drive, translatedRoot.Substring(shadow.Length).TrimStart('\\'));
        return translatedRoot;
    }

    /// <summary>
    /// Falls back to the current UTC time when the file info cannot be read.
    /// </summary>
    private static DateTimeOffset SafeLastWrite(string path)
    {
        try { return new FileInfo(path).LastWriteTime; } catch { return DateTimeOffset.UtcNow; }
    }

    /// <summary>
    /// Yields (root, path, length) for each included file. A file source uses its folder as root. A
    /// source that is neither a file nor a folder is skipped silently.
    /// </summary>
    private IEnumerable<(string RootSource, string Path, long Length)> EnumerateSourceFiles(BackupJob job)
    {
        var filter = new FileFilter(job.ExcludePatterns, job.ExcludeMode);
        // Drops repeated paths, ignoring case, when sources overlap.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in job.Sources)
        {
            if (File.Exists(source))
            {
                var fi = new FileInfo(source);
                // For a single-file source the filter sees only the file name.
                if (filter.ShouldExclude(fi.Name)) continue;
                if (!seen.Add(fi.FullName)) continue;
                yield return (Path.GetDirectoryName(source) ?? source, fi.FullName, fi.Length);
            }
            else if (Directory.Exists(source))
            {
                foreach (var f in SafeEnumerateFiles(source))
                {
                    var rel = Path.GetRelativePath(source, f).Replace('\\', '/');
                    // For a folder source the filter sees the path relative to the source, with
                    // forward slashes.
                    if (filter.ShouldExclude(rel)) continue;
                    long len;
                    // A file whose length cannot be read is skipped.
                    try { len = new FileInfo(f).Length; }
                    catch { continue; }
                    if (!seen.Add(f)) continue;
                    yield return (source, f, len);
                }
            }
        }
    }

    /// <summary>
    /// Walks the folder tree depth-first with an explicit stack, so deep trees do not need
    /// recursion.
    /// </summary>
    private IEnumerable<string> SafeEnumerateFiles(string root)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            string[] subDirs, files;
            // GetFiles and GetDirectories share one try. If either fails, that folder's files and
            // its whole subtree are dropped.
            try
            {
                files = Directory.GetFiles(dir);
                subDirs = Directory.GetDirectories(dir);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Cannot enumerate '{dir}': {ex.Message}");
                continue;
            }
            // A folder's own files are yielded before any of its subfolders are visited.
            foreach (var f in files) yield return f;
            foreach (var s in subDirs) stack.Push(s);
        }
    }

    /// <summary>
    /// Any value without its own case maps to Optimal.
    /// </summary>
    private static CompressionLevel MapLevel(BackupCompression c) => c switch
    {
        BackupCompression.None => CompressionLevel.NoCompression,
        BackupCompression.Fastest => CompressionLevel.Fastest,
        BackupCompression.SmallestSize => CompressionLevel.SmallestSize,
        _ => CompressionLevel.Optimal
    };

    /// <summary>
    /// Replaces each character that is invalid in a file name, including path separators, with an
    /// underscore.
    /// </summary>
    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        foreach (var c in invalid) name = name.Replace(c, '_');
        return name;
    }

    /// <summary>
    /// Without a template the name is Name_yyyyMMdd-HHmmss_&lt;32-hex set id&gt;.obk.
    /// </summary>
    private static string BuildArchiveName(BackupJob job, DateTimeOffset now, Guid setId)
    {
        if (!string.IsNullOrWhiteSpace(job.ArchiveNameTemplate))
        {
            // Tokens are matched ignoring case. {Id} keeps the first eight hex digits of the set
            // id. For example, the template {Name}-{Type} with job Docs and type Full gives
            // Docs-Full.obk.
            var expanded = job.ArchiveNameTemplate
                .Replace("{Name}", Sanitize(job.Name), StringComparison.OrdinalIgnoreCase)
                .Replace("{Date}", now.ToString("yyyyMMdd"), StringComparison.OrdinalIgnoreCase)
                .Replace("{Time}", now.ToString("HHmmss"), StringComparison.OrdinalIgnoreCase)
                .Replace("{Type}", job.Type.ToString(), StringComparison.OrdinalIgnoreCase)
                .Replace("{Id}", setId.ToString("N").Substring(0, 8), StringComparison.OrdinalIgnoreCase);
            // Adds the .obk extension if the expanded name lacks it, which keeps the
            // ChangeExtension step for the manifest name working.
            if (!expanded.EndsWith(".obk", StringComparison.OrdinalIgnoreCase)) expanded += ".obk";
            // Sanitized again, because template text itself may hold path separators.
            return Sanitize(expanded);
        }
        return $"{Sanitize(job.Name)}_{now:yyyyMMdd-HHmmss}_{setId:N}.obk";
    }

    /// <summary>
    /// Reads sidecar manifests newest-first by last-write time and returns the first one that
    /// belongs to this job.
    /// </summary>
    private Guid? FindLatestSetId(string destinationPath, Guid jobId, bool fullOnly = false)
    {
        try
        {
            foreach (var m in Directory.GetFiles(destinationPath, "*.manifest.json").Select(p => new { Path = p, Time = File.GetLastWriteTimeUtc(p) }).OrderByDescending(x => x.Time))
            {
                var manifest = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(m.Path));
                if (manifest is null || manifest.JobId != jobId) continue;
                // With fullOnly, only Full and FileLevel sets qualify.
                if (fullOnly && manifest.Type != BackupType.Full && manifest.Type != BackupType.FileLevel) continue;
                return manifest.SetId;
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Replays this job's manifests oldest-first into a path index of the latest entries.
    /// </summary>
    private Dictionary<string, FileEntry> LoadPreviousIndex(string destinationPath, Guid jobId, bool useFullBaseline)
    {
        var index = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Sorted oldest-first so later manifests overwrite earlier entries.
            foreach (var m in Directory.GetFiles(destinationPath, "*.manifest.json").Select(p => new { Path = p, Time = File.GetLastWriteTimeUtc(p) }).OrderBy(x => x.Time))
            {
                var manifest = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(m.Path));
                if (manifest is null || manifest.JobId != jobId) continue;
                // A full-level set starts the index afresh. A differential baseline skips every
                // other set, so only the last full set's files remain.
                if (manifest.Type == BackupType.Full || manifest.Type == BackupType.FileLevel) index.Clear();
                else if (useFullBaseline) continue;
                // Unchanged entries carry the ArchivePath of an older set, so that path survives
                // through the chain.
                foreach (var f in manifest.Files)
                    index[f.RelativePath] = f;
            }
        }
        catch { }
        // After an error, the entries gathered so far are still returned.
        return index;
    }
}
