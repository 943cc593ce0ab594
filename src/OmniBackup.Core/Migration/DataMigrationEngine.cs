/*
 * Copies a source directory tree to a destination in copy, sync or merge mode, with a resumable
 * checkpoint, optional deduplication through hard links, hash verification and an action after the
 * run. Every public entry point calls RunCoreAsync, which lists the source files and drops those a
 * checkpoint already marks as completed. For sync it may first prune or copy back destination
 * files, then it hands each file to CopyOneAsync with retries. One destination hash cache, keyed
 * by SHA-256 hex, is filled before the loop and extended by each verified copy, so later identical
 * files can become hard links. The checkpoint is saved every 100 files and at the end, and is
 * deleted only after a run with no failure and no cancel.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using OmniBackup.Core.Logging;
using OmniBackup.Core.Storage;

namespace OmniBackup.Core.Migration;

/// <summary>
/// The kernel32 imports, the WMI query and the shutdown and rundll32 post actions all tie this
/// class to Windows.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DataMigrationEngine
{
    // ------------------------------------------------------------------ kernel32 imports
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, nint lpSecurityAttributes);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileExW(string lpExistingFileName, string lpNewFileName, uint dwFlags);

    private const uint MOVEFILE_REPLACE_EXISTING = 0x1;
    private const uint MOVEFILE_COPY_ALLOWED = 0x2;

    // ------------------------------------------------------------------ state
    private readonly IAppLogger _logger;

    public DataMigrationEngine(IAppLogger logger) => _logger = logger;

    // ================================================================== buffer size detection

    /// <summary>
    /// 최상위 I/O 디바이스 타입(NVMe SSD 여부)에 따라 최적 버퍼 크기를 반환.
    /// </summary>
    private static int DetectBufferSizeBytes(string rootPath)
    {
        // Tries three tiers in order, fastest first, and any exception in a probe falls through to
        // the next tier, so the method always returns 16, 8 or 4 MB and never throws.
        try
        {
            // "D:\\Backup" has the root "D:\\", which trims to "D:", so the reader is asked for
            // \\.\D:; a null root falls back to C:.
            var driveRoot = Path.GetPathRoot(rootPath)?.TrimEnd('\\') ?? "C:";
            var smart = NvmeSmartReader.TryReadDrive(@"\\.\" + driveRoot);
            if (smart != null) return 16 * 1024 * 1024; // NVMe: 16 MB
        }
        catch { }

        // The query is not filtered by rootPath: the first disk whose MediaType contains "SSD", in
        // any case, returns 8 MB.
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT MediaType FROM Win32_DiskDrive");
            foreach (System.Management.ManagementObject d in searcher.Get())
            {
                var mt = d["MediaType"]?.ToString() ?? "";
                if (mt.Contains("SSD", StringComparison.OrdinalIgnoreCase))
                    return 8 * 1024 * 1024; // SSD: 8 MB
                d.Dispose();
            }
        }
        catch { }

        // Reached when neither probe matched or both threw.
        return 4 * 1024 * 1024; // HDD / 알 수 없음: 4 MB
    }

    // ================================================================== 메인 진입점

    public Task<CopyResult> CopyAsync(CopyJob job, IProgress<CopyProgress> progress, CancellationToken ct)
        => RunCoreAsync(job, "copy", progress, ct);

    /// <summary>
    /// RunCoreAsync compares the mode string exactly, and "sync" turns on the per-file skip check
    /// plus, depending on job.SyncMode, mirror deletion or two-way back-copy.
    /// </summary>
    public Task<CopyResult> SyncAsync(CopyJob job, IProgress<CopyProgress> progress, CancellationToken ct)
        => RunCoreAsync(job, "sync", progress, ct);

    /// <summary>
    /// Merge changes only where each file lands, through BuildMergeDest.
    /// </summary>
    public Task<CopyResult> MergeAsync(CopyJob job, IProgress<CopyProgress> progress, CancellationToken ct)
        => RunCoreAsync(job, "merge", progress, ct);

    // ================================================================== 재개 (Resume)

    public Task<CopyResult> ResumeAsync(CopyCheckpoint cp, IProgress<CopyProgress> progress, CancellationToken ct)
    {
        // Only the id, the two paths and the conflict rule come from the checkpoint; other
        // settings keep CopyJob's own initial values, and the run is in copy mode.
        var job = new CopyJob
        {
            Id = cp.JobId,
            SourcePath = cp.SourcePath,
            DestinationPath = cp.DestinationPath,
        };
        // A rule string that does not parse leaves the job's initial ConflictRule in place.
        if (Enum.TryParse<ConflictRule>(cp.ConflictRule, out var cr))
            job.ConflictRule = cr;
        // Passing the checkpoint makes its CompletedFiles set the one this run skips and extends.
        return RunCoreAsync(job, "copy", progress, ct, checkpoint: cp);
    }

    // ================================================================== 공통 실행 코어

    private async Task<CopyResult> RunCoreAsync(CopyJob job, string mode,
        IProgress<CopyProgress> progress, CancellationToken ct,
        CopyCheckpoint? checkpoint = null)
    {
        var result = new CopyResult();
        var sw = Stopwatch.StartNew();
        // A BufferSizeMb of 4 gives 4 * 1024 * 1024 = 4,194,304 bytes; zero or a negative value
        // triggers detection on the source drive.
        var bufSize = job.BufferSizeMb > 0
            ? job.BufferSizeMb * 1024 * 1024
            : DetectBufferSizeBytes(job.SourcePath);

        // ---- 전체 파일 목록 수집 ----
        var allFiles = EnumerateFiles(job.SourcePath).ToList();
        // Files that vanish or can't be read for their length count as zero bytes, so the total
        // never aborts enumeration.
        var totalBytes = allFiles.Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } });
        // The checkpoint's set is used by reference, so files added during this run go into the
        // same set that is saved later; a fresh set compares paths case-insensitively.
        var completed = checkpoint?.CompletedFiles ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // filesProcessed below starts at the completed count, so on resume the progress bar
        // continues from where the last session stopped.
        var filesToProcess = allFiles.Where(f => !completed.Contains(f)).ToList();

        // ---- 체크포인트 초기화 ----
        var cp = new CopyCheckpoint
        {
            JobId = job.Id,
            SourcePath = job.SourcePath,
            DestinationPath = job.DestinationPath,
            ConflictRule = job.ConflictRule.ToString(),
            FilesTotal = allFiles.Count,
            BytesTotal = totalBytes,
            CompletedFiles = completed,
        };

        // The byte counter starts at zero even on resume, so it covers only this session's files,
        // while the file counter includes earlier ones.
        long bytesProcessed = 0;
        long filesProcessed = completed.Count;
        // Earlier failures are counted again until their file is retried below, which drops the old
        // entry.
        long filesFailed = checkpoint?.FailedFiles.Count ?? 0;
        long filesSkipped = 0;
        var failures = new List<(string, string)>(
            checkpoint?.FailedFiles.Select(f => (f, "이전 세션에서 실패")) ?? Array.Empty<(string, string)>());

        // ---- 미러 모드: 원본에 없는 대상 파일 삭제 ----
        if (mode == "sync" && job.SyncMode == SyncMode.Mirror)
            await MirrorDeleteAsync(job.SourcePath, job.DestinationPath, ct);

        // ---- 양방향 모드: 대상에만 있거나 대상이 더 새로운 파일을 먼저 원본으로 복사 ----
        // The copied-back files then match their destination copies, so the pass below skips them.
        if (mode == "sync" && job.SyncMode == SyncMode.TwoWay)
            await CopyBackNewerAsync(job, bufSize, result, failures, ct);

        // ---- 중복 제거용 해시 캐시 (대상 드라이브) ----
        var destHashCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The cache is built by hashing every file already under the destination, which reads the
        // whole destination tree once before copying starts.
        if (job.EnableDedup)
            await BuildDestHashCache(job.DestinationPath, destHashCache, ct);

        // Reported speed is bytes in the current window divided by the window's elapsed time, and
        // it shows 0 for the first half second; for example, 30 MB after 0.75 s reports 40 MB/s.
        var speedTimer = Stopwatch.StartNew();
        long speedBytesWindow = 0;
        int checkpointCounter = 0;

        foreach (var srcFile in filesToProcess)
        {
            // Checked before each file; WasCancelled makes the end of the run save the checkpoint
            // and skip the post action.
            if (ct.IsCancellationRequested) { result.WasCancelled = true; break; }

            var rel = Path.GetRelativePath(job.SourcePath, srcFile);
            var dstFile = mode == "merge" ? BuildMergeDest(job, srcFile) : Path.Combine(job.DestinationPath, rel);

            long fileLen = 0;
            // A failed length read leaves 0 and the copy is still attempted; progress is reported
            // before the file is handled, so the counts shown trail by one file.
            try { fileLen = new FileInfo(srcFile).Length; } catch { }

            // ---- 진행률 보고 ----
            progress.Report(new CopyProgress(
                filesProcessed, allFiles.Count,
                bytesProcessed, totalBytes,
                speedTimer.Elapsed.TotalSeconds > 0.5
                    ? speedBytesWindow / speedTimer.Elapsed.TotalSeconds : 0,
                Path.GetFileName(srcFile),
                filesFailed, filesSkipped));

            // ---- 동기화 모드: 스킵 판단 ----
            if (mode == "sync" && !NeedsSync(srcFile, dstFile, job, destHashCache))
            {
                // Sync skips are added to completed, so a resumed run does not check them again;
                // conflict skips below are not added and are looked at again on resume.
                filesSkipped++;
                completed.Add(srcFile);
                bytesProcessed += fileLen;
                continue;
            }

            // ---- 충돌 정책 ----
            var resolvedDst = ResolveConflict(srcFile, dstFile, job.ConflictRule);
            // Null means the conflict rule chose not to write this file.
            if (resolvedDst == null)
            {
                filesSkipped++;
                bytesProcessed += fileLen;
                continue;
            }

            // ---- 파일 복사 (재시도 포함) ----
            bool copied = false;
            string? copyError = null;
            try
            {
                // attempt runs from 0 to RetryCount, so a RetryCount of 2 allows up to three
                // tries, with a 500 ms pause before each retry.
                for (int attempt = 0; attempt <= job.RetryCount && !ct.IsCancellationRequested; attempt++)
                {
                    if (attempt > 0) await Task.Delay(500, ct).ConfigureAwait(false);
                    (copied, copyError) = await CopyOneAsync(srcFile, resolvedDst, job, fileLen, bufSize, destHashCache, ct);
                    if (copied) break;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancel during a copy or a retry delay stops the run as the check above does, so
                // the checkpoint below is saved.
                result.WasCancelled = true;
                break;
            }

            // This attempt's outcome replaces an earlier session's failure of the same file.
            if (checkpoint != null && failures.RemoveAll(f => string.Equals(f.Item1, srcFile, StringComparison.OrdinalIgnoreCase)) > 0)
                filesFailed--;

            // Bytes count toward the speed window only for real copies; skips advance overall
            // progress but not the speed.
            if (copied)
            {
                filesProcessed++;
                bytesProcessed += fileLen;
                speedBytesWindow += fileLen;
                result.FilesCopied++;
                result.BytesCopied += fileLen;
                completed.Add(srcFile);
            }
            else
            {
                // Recording the path in the checkpoint's FailedFiles is what lets a later
                // ResumeAsync seed its failure count and list.
                filesFailed++;
                result.FilesFailed++;
                failures.Add((srcFile, copyError ?? "알 수 없는 오류"));
                cp.FailedFiles.Add(srcFile);
                _logger.Warn($"복사 실패: {srcFile} — {copyError}");
            }

            // ---- 속도 윈도우 리셋 (1초마다) ----
            if (speedTimer.Elapsed.TotalSeconds >= 1.0)
            {
                // The window is reset only after a file finishes, so a single large file is
                // measured as one block.
                speedBytesWindow = 0;
                speedTimer.Restart();
            }

            // ---- 체크포인트 저장 (100파일마다) ----
            if (++checkpointCounter % 100 == 0)
            {
                // Only files that reach the copy step advance the counter, because both kinds of
                // skip continue before it.
                cp.CompletedFiles = completed;
                cp.Save();
            }
        }

        result.Failures = failures;
        result.Duration = sw.Elapsed;
        // A run without cancel or failures deletes its checkpoint; otherwise it is saved for
        // ResumeAsync, and the post action runs whenever the run was not cancelled, even if some
        // files failed.
        result.FilesSkipped = filesSkipped;

        // ---- 완료 후 체크포인트 정리 ----
        if (!result.WasCancelled && result.FilesFailed == 0)
            cp.Delete();
        else
            cp.Save();

        // ---- 완료 후 작업 ----
        if (!result.WasCancelled)
            ExecutePostAction(job.PostTaskAction, job.DestinationPath, result);

        return result;
    }

    // ================================================================== 파일 복사 저레벨

    private async Task<(bool ok, string? error)> CopyOneAsync(
        string src, string dst, CopyJob job, long fileLen, int bufSize,
        Dictionary<string, string> destHashCache, CancellationToken ct)
    {
        // Returns (true, null) for a copy or a link and (false, message) for a hash mismatch or
        // any ordinary exception; only cancellation propagates, after the partial destination is
        // deleted, and RunCoreAsync stops the run on it.
        try
        {
            // The null-forgiving operator relies on dst having a directory part, which every path
            // built by RunCoreAsync or CopyBackNewerAsync has.
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);

            // ---- 중복 제거: 존재하는 해시 → 하드링크 ----
            string? hash = null;
            // Empty files are never deduplicated, because every zero-length file has the same
            // hash.
            if (job.EnableDedup && fileLen > 0)
            {
                hash = ComputeHash(src, HashAlgorithmType.SHA256);
                if (destHashCache.TryGetValue(hash, out var existing))
                {
                    // The destination already holds this content at this exact path, so nothing is
                    // written.
                    if (string.Equals(existing, dst, StringComparison.OrdinalIgnoreCase)) return (true, null);
                    // 같은 볼륨이면 하드링크
                    if (string.Equals(Path.GetPathRoot(dst), Path.GetPathRoot(existing), StringComparison.OrdinalIgnoreCase))
                    {
                        // CreateHardLinkW fails if the target name exists, so the old file is
                        // removed first. A failed link, or another volume, falls through to a copy.
                        if (File.Exists(dst)) File.Delete(dst);
                        if (CreateHardLinkW(dst, existing, nint.Zero)) return (true, null);
                    }
                }
            }

            // ---- 표준 복사 (WriteThrough or 일반) ----
            if (job.UseDirectIo)
                await CopyOptimizedAsync(src, dst, bufSize, fileLen, ct);
            else
                await CopyStandardAsync(src, dst, bufSize, ct);

            // ---- 해시 검증 ----
            if (job.VerifyHash != HashAlgorithmType.None)
            {
                // Verification reads both files again in full with the chosen algorithm; the None
                // value skips it.
                var srcHash = ComputeHash(src, job.VerifyHash);
                var dstHash = ComputeHash(dst, job.VerifyHash);
                if (srcHash != dstHash)
                    return (false, "해시 불일치 — 파일 손상 가능");
            }

            // ---- 속성 시점 복원 ----
            try
            {
                // Timestamps come from the source; a failure here does not fail the copy.
                var fi = new FileInfo(src);
                File.SetCreationTimeUtc(dst, fi.CreationTimeUtc);
                File.SetLastWriteTimeUtc(dst, fi.LastWriteTimeUtc);
                File.SetLastAccessTimeUtc(dst, fi.LastAccessTimeUtc);
            }
            catch { /* 속성 복원 실패: 치명적이지 않음 */ }

            // Recorded only once the copy is complete and verified, so a later identical source
            // file in this run links to a good file.
            if (hash != null) destHashCache[hash] = dst;
            return (true, null);
        }
        catch (OperationCanceledException)
        {
            // The destination was opened for writing, so what is there is partial.
            try { File.Delete(dst); } catch { }
            // Rethrown so the caller's cancel handling stops the whole run rather than counting a
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            // Only the message is kept; it becomes the failure text in the result and the log.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Used when UseDirectIo is set: the source is read as a sequential scan and the destination
    /// opened with WriteThrough, so writes go to the device rather than waiting in the system
    /// cache.
    /// </summary>
    private static async Task CopyOptimizedAsync(string src, string dst, int bufSize, long fileLen, CancellationToken ct)
    {
        using var srcFs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufSize, FileOptions.SequentialScan);
        using var dstFs = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, bufSize, FileOptions.WriteThrough);

        // 미리 파일 크기 예약 (NTFS/ReFS 프래그멘테이션 방지)
        if (fileLen > 0)
        {
            // The destination gets its final length first, then the position returns to 0 so the
            // loop writes over the reserved space from the start.
            dstFs.SetLength(fileLen);
            dstFs.Seek(0, SeekOrigin.Begin);
        }

        // One buffer is reused for the whole file, and only the n bytes just read are written on
        // each pass.
        var buf = new byte[bufSize];
        int n;
        while ((n = await srcFs.ReadAsync(buf, ct)) > 0)
            await dstFs.WriteAsync(buf.AsMemory(0, n), ct);
    }

    /// <summary>
    /// The default path: a buffered stream copy with the same buffer size and no preallocation.
    /// </summary>
    private static async Task CopyStandardAsync(string src, string dst, int bufSize, CancellationToken ct)
    {
        using var srcFs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufSize);
        using var dstFs = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, bufSize);
        await srcFs.CopyToAsync(dstFs, bufSize, ct);
    }

    // ================================================================== 충돌 정책 해석

    private static string BuildMergeDest(CopyJob job, string srcFile)
    {
        // With source C:\src, file C:\src\a\b.txt, destination D:\dst and folder name Merged, this
        // gives D:\dst\Merged\a\b.txt; RootMerge gives D:\dst\a\b.txt.
        var rel = Path.GetRelativePath(job.SourcePath, srcFile);
        return job.MergeMode == MergeMode.RootMerge
            ? Path.Combine(job.DestinationPath, rel)
            : Path.Combine(job.DestinationPath, job.MergeFolderName, rel);
    }

    /// <summary>
    /// OverwriteIfOlder writes only when the destination's write time is strictly earlier, so equal
    /// times skip; a rule not listed writes unconditionally.
    /// </summary>
    private static string? ResolveConflict(string src, string dst, ConflictRule rule) => rule switch
    {
        ConflictRule.OverwriteAlways => dst,
        ConflictRule.Skip => File.Exists(dst) ? null : dst,
        ConflictRule.OverwriteIfOlder => !File.Exists(dst) || File.GetLastWriteTimeUtc(dst) < File.GetLastWriteTimeUtc(src) ? dst : null,
        ConflictRule.OverwriteIfDifferentSize => !File.Exists(dst) || new FileInfo(dst).Length != new FileInfo(src).Length ? dst : null,
        ConflictRule.AutoRename => File.Exists(dst) ? AutoRename(dst) : dst,
        _ => dst,
    };

    /// <summary>
    /// report.pdf, with report(1).pdf already taken, becomes report(2).pdf.
    /// </summary>
    private static string AutoRename(string path)
    {
        var dir   = Path.GetDirectoryName(path)!;
        var name  = Path.GetFileNameWithoutExtension(path);
        var ext   = Path.GetExtension(path);
        for (int i = 1; i <= 9999; i++)
        {
            var candidate = Path.Combine(dir, $"{name}({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        // After 9999 taken names, the full path, extension included, gets a dot and the first six
        // hex digits of a new GUID.
        return path + "." + Guid.NewGuid().ToString("N")[..6];
    }

    // ================================================================== 동기화 판단

    private bool NeedsSync(string src, string dst, CopyJob job, Dictionary<string, string> _)
    {
        // Checks run from cheapest to dearest: a missing destination, a different size, a newer
        // source, then an optional SHA-256 of both files.
        if (!File.Exists(dst)) return true;
        var si = new FileInfo(src);
        var di = new FileInfo(dst);
        if (si.Length != di.Length) return true;
        // A destination newer than the source with the same size is left alone unless
        // ByteLevelCompare is set.
        if (si.LastWriteTimeUtc > di.LastWriteTimeUtc) return true;
        if (job.ByteLevelCompare)
        {
            var sh = ComputeHash(src, HashAlgorithmType.SHA256);
            var dh = ComputeHash(dst, HashAlgorithmType.SHA256);
            return sh != dh;
        }
        return false;
    }

    // ================================================================== 미러 삭제

    private static Task MirrorDeleteAsync(string srcRoot, string dstRoot, CancellationToken ct)
        => Task.Run(() =>
        {
            // Deletes each destination file that has no counterpart at the same relative path
            // under the source, so D:\dst\old\x.txt goes if C:\src\old\x.txt is absent;
            // directories stay, and deletion errors are ignored.
            foreach (var file in EnumerateFiles(dstRoot))
            {
                if (ct.IsCancellationRequested) break;
                var rel = Path.GetRelativePath(dstRoot, file);
                if (!File.Exists(Path.Combine(srcRoot, rel)))
                {
                    try { File.Delete(file); } catch { }
                }
            }
        }, ct);

    // ================================================================== 양방향 역복사

    private async Task CopyBackNewerAsync(CopyJob job, int bufSize, CopyResult result,
        List<(string, string)> failures, CancellationToken ct)
    {
        // The list is built before any copy, so the pass works on a fixed set of destination
        // files.
        foreach (var dstFile in EnumerateFiles(job.DestinationPath).ToList())
        {
            if (ct.IsCancellationRequested) return;
            var srcFile = Path.Combine(job.SourcePath, Path.GetRelativePath(job.DestinationPath, dstFile));
            // A file is copied back when the source lacks it or the destination is strictly newer;
            // equal write times skip it.
            if (File.Exists(srcFile) && File.GetLastWriteTimeUtc(dstFile) <= File.GetLastWriteTimeUtc(srcFile)) continue;

            long fileLen = 0;
            try { fileLen = new FileInfo(dstFile).Length; } catch { }
            // A fresh, empty cache is passed, so this pass never makes a hard link and the hashes
            // it records are discarded.
            var (copied, error) = await CopyOneAsync(dstFile, srcFile, job, fileLen, bufSize,
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), ct);
            // Back-copies count into the same result as forward copies, so FilesCopied and
            // BytesCopied include both directions.
            if (copied)
            {
                result.FilesCopied++;
                result.BytesCopied += fileLen;
            }
            else
            {
                result.FilesFailed++;
                failures.Add((dstFile, error ?? "알 수 없는 오류"));
                _logger.Warn($"역복사 실패: {dstFile} — {error}");
            }
        }
    }

    // ================================================================== 해시

    public static string ComputeHash(string path, HashAlgorithmType alg)
    {
        // Opening with shared read and write lets files held open by other writers still be
        // hashed; the digest is returned as lowercase hex.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
        return alg switch
        {
            HashAlgorithmType.MD5    => Convert.ToHexString(MD5.HashData(fs)).ToLower(),
            HashAlgorithmType.SHA1   => Convert.ToHexString(SHA1.HashData(fs)).ToLower(),
            HashAlgorithmType.SHA256 => Convert.ToHexString(SHA256.HashData(fs)).ToLower(),
            HashAlgorithmType.CRC32  => ComputeCrc32(fs).ToString("x8"),
            HashAlgorithmType.Xxh3   => ComputeXxh3(fs),
            _ => string.Empty,
        };
    }

    private static string ComputeXxh3(Stream stream)
    {
        var xxh3 = new System.IO.Hashing.XxHash3();
        // Append reads the stream to its end in one call.
        xxh3.Append(stream);
        return Convert.ToHexString(xxh3.GetCurrentHash()).ToLower();
    }

    private static uint ComputeCrc32(Stream stream)
    {
        // Table-driven CRC32
        var table = new uint[256];
        // The 256-entry table is rebuilt on every call.
        for (uint i = 0; i < 256; i++)
        {
            var crc = i;
            for (int j = 0; j < 8; j++)
                crc = ((crc & 1) != 0) ? (0xEDB88320 ^ (crc >> 1)) : (crc >> 1);
            table[i] = crc;
        }
        // The register starts at all ones and is inverted on return.
        uint crcVal = 0xFFFFFFFF;
        var buf = new byte[65536];
        int n;
        while ((n = stream.Read(buf)) > 0)
            for (int i = 0; i < n; i++)
                crcVal = table[(crcVal ^ buf[i]) & 0xFF] ^ (crcVal >> 8);
        return crcVal ^ 0xFFFFFFFF;
    }

    // ================================================================== 대상 해시 캐시

    private static Task BuildDestHashCache(string destRoot, Dictionary<string, string> cache, CancellationToken ct)
        => Task.Run(() =>
        {
            // A missing destination leaves the cache empty, and files that can't be hashed are
            // skipped.
            if (!Directory.Exists(destRoot)) return;
            foreach (var file in Directory.EnumerateFiles(destRoot, "*", SearchOption.AllDirectories))
            {
                if (ct.IsCancellationRequested) return;
                try
                {
                    var h = ComputeHash(file, HashAlgorithmType.SHA256);
                    // TryAdd keeps the first path seen for each hash, so later duplicates already
                    // in the destination do not replace it.
                    cache.TryAdd(h, file);
                }
                catch { }
            }
        }, ct);

    // ================================================================== 유틸

    private static IEnumerable<string> EnumerateFiles(string root)
    {
        // A missing root yields an empty list; System files and reparse points are skipped, and
        // entries that can't be accessed are ignored rather than thrown.
        if (!Directory.Exists(root)) return Array.Empty<string>();
        try
        {
            return Directory.EnumerateFiles(root, "*", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible    = true,
                AttributesToSkip      = FileAttributes.System | FileAttributes.ReparsePoint,
            });
        }
        catch { return Array.Empty<string>(); }
    }

    private static void ExecutePostAction(PostTaskAction action, string destPath, CopyResult result)
    {
        try
        {
            // Any failure to start a process or to write the log is swallowed, so the post action
            // never changes the returned result.
            switch (action)
            {
                case PostTaskAction.Shutdown:
                    // Shutdown is scheduled 30 seconds out with a message.
                    Process.Start("shutdown.exe", "/s /t 30 /c \"OmniBackup 작업 완료 — 30초 후 종료\"");
                    break;
                case PostTaskAction.Hibernate:
                    Process.Start("shutdown.exe", "/h");
                    break;
                case PostTaskAction.Sleep:
                    Process.Start("rundll32.exe", "powrprof.dll,SetSuspendState Sleep");
                    break;
                case PostTaskAction.SaveLog:
                    SaveResultLog(destPath, result);
                    break;
            }
        }
        catch { }
    }

    private static void SaveResultLog(string destPath, CopyResult result)
    {
        // The file name carries local time to the second, so two runs in the same second write the
        // same file and the later overwrites it.
        var logPath = Path.Combine(destPath, $"omnibackup-copy-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        var sb = new StringBuilder();
        sb.AppendLine($"OmniBackup 복사 결과 — {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // Megabytes use integer division, so 1,572,864 bytes prints as 1 MB.
        sb.AppendLine($"복사 완료: {result.FilesCopied}개 파일 ({result.BytesCopied / 1048576} MB)");
        sb.AppendLine($"건너뜀:   {result.FilesSkipped}개");
        sb.AppendLine($"실패:      {result.FilesFailed}개");
        // hh shows only the hours part of the TimeSpan, so whole days are not printed.
        sb.AppendLine($"소요 시간: {result.Duration:hh\\:mm\\:ss}");
        if (result.Failures.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("=== 실패 목록 ===");
            foreach (var (f, e) in result.Failures)
                sb.AppendLine($"{f}\n  → {e}");
        }
        try { File.WriteAllText(logPath, sb.ToString(), Encoding.UTF8); } catch { }
    }
}
