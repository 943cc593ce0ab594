/*
 * Scans a destination folder for manifest JSON files, pairs each with its archive file, and
 * returns the resulting summaries newest first. BuildChain reuses that scan to follow ParentSetId
 * links back from a chosen set, so the oldest ancestor comes first. ListArchiveEntries reads an
 * archive's entry list. It first decrypts a file with an OBKE header to a temp ZIP, then unwraps
 * an OBK2 container if it finds one, and afterwards deletes each temp file it created.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using OmniBackup.Core.Compression;
using OmniBackup.Core.Encryption;

namespace OmniBackup.Core.Backup;

/// <summary>보관 폴더의 백업 세트(매니페스트 + 아카이브) 카탈로그</summary>
public sealed class BackupCatalog
{
    /// <summary>
    /// Case-insensitive property matching lets manifests whose JSON keys differ only in casing
    /// still bind to BackupManifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public IReadOnlyList<BackupSetSummary> ListBackupsAt(string destinationPath)
    {
        // A missing folder yields an empty list rather than an exception.
        if (!Directory.Exists(destinationPath))
        {
            return Array.Empty<BackupSetSummary>();
        }

        var results = new List<BackupSetSummary>();
        foreach (string manifestFile in Directory.GetFiles(destinationPath, "*.manifest.json"))
        {
            try
            {
                // Read and parse errors are swallowed by the catch below, so one bad manifest does
                // not hide the others. A JSON document that is literally null deserializes to null
                // and is skipped.
                BackupManifest? manifest = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(manifestFile), JsonOpts);
                if (manifest == null)
                {
                    continue;
                }

                // Strips the suffix to get the set's base name, so set1.manifest.json becomes
                // set1. If the name lacks the suffix under a case-insensitive check, only the last
                // extension is dropped.
                string archiveBase = manifestFile.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase)
                    ? manifestFile[..^".manifest.json".Length]
                    : Path.ChangeExtension(manifestFile, null);

                string wimCandidate = archiveBase + ".wim";
                string obkCandidate = archiveBase + ".obk";
                // A .wim archive is preferred when it exists. Otherwise the .obk path is used
                // whether or not that file exists, so ArchivePath can name a missing file.
                string chosen = File.Exists(wimCandidate) ? wimCandidate : obkCandidate;

                results.Add(new BackupSetSummary
                {
                    ManifestPath = manifestFile,
                    ArchivePath = chosen,
                    SetId = manifest.SetId,
                    JobId = manifest.JobId,
                    Type = manifest.Type,
                    ParentSetId = manifest.ParentSetId,
                    CreatedAt = manifest.CreatedAt,
                    FileCount = manifest.FileCount,
                    TotalBytes = manifest.TotalBytes,
                    Encrypted = manifest.Encrypted,
                    Compression = manifest.Compression
                });
            }
            catch
            {
                // 손상된 매니페스트는 건너뜀
            }
        }

        return results.OrderByDescending(s => s.CreatedAt).ToList();
    }

    /// <summary>
    /// 보관 파일(.obk/.zip)의 내부 엔트리 목록 조회 — 폴더/파일 탐색 UI 재료.
    /// </summary>
    public List<(string Path, long Size)> ListArchiveEntries(string archivePath, string? password)
    {
        string? tempZip = null;
        string? tempUnwrapped = null;
        try
        {
            string effectivePath = archivePath;
            // Decryption runs before the OBK2 check because the decrypted output can itself be an
            // OBK2 container.
            if (IsEncryptedObk(archivePath))
            {
                if (string.IsNullOrEmpty(password))
                {
                    // An encrypted archive with no password gives an empty list without attempting
                    // decryption.
                    return new List<(string, long)>();
                }

                tempZip = Path.Combine(Path.GetTempPath(), $"obk-list-{Guid.NewGuid():N}.zip");
                // These using declarations are scoped to the if block, so both streams are closed,
                // and the temp ZIP fully written, before it is opened below.
                using var input = new FileStream(archivePath, FileMode.Open, FileAccess.Read);
                using var output = new FileStream(tempZip, FileMode.Create, FileAccess.Write);
                AesEncryptor.DecryptStream(input, output, password);
                effectivePath = tempZip;
            }
            // OBK2 (Brotli) sets are unwrapped to a plain ZIP, as restore does.
            if (HighCompressionContainer.IsHighCompression(effectivePath))
            {
                tempUnwrapped = Path.Combine(Path.GetTempPath(), $"obk-list-unzip-{Guid.NewGuid():N}.zip");
                HighCompressionContainer.Unwrap(effectivePath, tempUnwrapped);
                effectivePath = tempUnwrapped;
            }

            using var archive = System.IO.Compression.ZipFile.OpenRead(effectivePath);
            // Leaves out entries whose names start with two underscores and directory entries
            // ending in a slash. Size is the uncompressed length, and backslashes become forward
            // slashes.
            return archive.Entries
                .Where(e => !e.FullName.StartsWith("__") && !e.FullName.EndsWith("/"))
                .Select(e => (Path: e.FullName.Replace('\\', '/'), Size: e.Length))
                .ToList();
        }
        catch
        {
            // Any exception from decryption, unwrapping or opening collapses to an empty list, the
            // same result as an archive with no listed entries.
            return new List<(string, long)>();
        }
        finally
        {
            // Temp files are removed even after a failure, and a failed delete is ignored so it
            // cannot replace the method's result.
            if (tempZip != null && File.Exists(tempZip))
            {
                try { File.Delete(tempZip); } catch { }
            }
            if (tempUnwrapped != null && File.Exists(tempUnwrapped))
            {
                try { File.Delete(tempUnwrapped); } catch { }
            }
        }
    }

    /// <summary>
    /// 목표 세트까지의 체인 (full → ... → 목표).
    /// </summary>
    public IReadOnlyList<BackupSetSummary> BuildChain(string destinationPath, BackupSetSummary target)
    {
        // Rescans the folder so parents are looked up among the sets currently on disk.
        // ToDictionary throws if two manifests share a SetId.
        Dictionary<Guid, BackupSetSummary> byId = ListBackupsAt(destinationPath)
            .ToDictionary(s => s.SetId);

        var chain = new List<BackupSetSummary>();
        BackupSetSummary? current = target;
        while (current != null)
        {
            // Inserting at the front yields oldest-first order: target C with parent B and
            // grandparent A gives [A, B, C].
            chain.Insert(0, current);
            if (current.ParentSetId is Guid parentId && byId.TryGetValue(parentId, out BackupSetSummary? parent))
            {
                current = parent;
            }
            else
            {
                // The walk stops at a set with no parent, or whose parent is not among the listed
                // manifests. In that case the first element is simply the earliest set that could
                // be found.
                break;
            }
        }

        return chain;
    }

    /// <summary>
    /// 암호화된 OBK 여부 판정 — 매직 헤더 "OBKE".
    /// </summary>
    private static bool IsEncryptedObk(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            Span<byte> magic = stackalloc byte[4];
            // Files shorter than four bytes report false, and so do files that cannot be opened,
            // through the catch.
            return fs.Read(magic) == 4 &&
                   magic[0] == 'O' && magic[1] == 'B' && magic[2] == 'K' && magic[3] == 'E';
        }
        catch
        {
            return false;
        }
    }
}
