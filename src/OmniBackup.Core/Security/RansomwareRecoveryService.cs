/*
 * Helps recover files after ransomware-style encryption on Windows. Shadow copies are listed
 * through a WMI query, and the DeviceObject of a chosen entry then serves as the root from which
 * RestoreFromShadowAsync copies a folder tree into a target folder. Separately,
 * ScanForEncryptedFiles picks out files by a fixed set of suffixes. TryXorDecrypt tests whether a
 * file was scrambled with one repeated XOR byte by checking its head against a per-extension
 * signature table. Listing and restoring run on the thread pool, scanning and decrypting block the
 * caller, and only the three static lookup tables are shared.
 */
using System.Management;
using System.Runtime.Versioning;

namespace OmniBackup.Core.Security;

/// <summary>
/// DeviceObject is what RestoreFromShadowAsync takes as its first argument; CreatedAt falls back to
/// the listing time when WMI gives no install date.
/// </summary>
public sealed record ShadowCopyEntry(string Id, string VolumeName, DateTimeOffset CreatedAt, string DeviceObject);
/// <summary>
/// Key is 0 whenever no key was found, but after a failure while writing the output it still holds
/// the matched key.
/// </summary>
public sealed record XorDecryptResult(bool Success, byte Key, string Message);

[SupportedOSPlatform("windows")]
public sealed class RansomwareRecoveryService
{
    // 볼륨 섀도우 복사본 목록
    public Task<List<ShadowCopyEntry>> ListShadowCopiesAsync()
    {
        return Task.Run(() =>
        {
            var result = new List<ShadowCopyEntry>();
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_ShadowCopy");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var id = obj["ID"]?.ToString() ?? "";
                    var volume = obj["VolumeName"]?.ToString() ?? "";
                    var device = obj["DeviceObject"]?.ToString() ?? "";
                    var installDate = obj["InstallDate"]?.ToString() ?? "";
                    // A missing InstallDate becomes the current time, so such entries sort ahead
                    // of every dated one; the converter yields a local time, and the
                    // DateTimeOffset takes the machine's local offset.
                    DateTimeOffset dt = string.IsNullOrEmpty(installDate)
                        ? DateTimeOffset.UtcNow
                        : new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(installDate));
                    result.Add(new ShadowCopyEntry(id, volume, dt, device));
                    // Each WMI object is released as soon as its fields are read, not when the
                    // whole search ends.
                    obj.Dispose();
                }
            }
            catch (Exception ex)
            {
                // A failed query (no WMI, no administrator rights) reaches the caller instead of
                // reading as "no shadow copies".
                throw new InvalidOperationException($"Shadow copies could not be listed: {ex.Message}", ex);
            }
            // Newest copies come first.
            return result.OrderByDescending(x => x.CreatedAt).ToList();
        });
    }

    // 섀도우 복사본에서 파일 복원
    public Task<(int Restored, int Failed)> RestoreFromShadowAsync(
        string shadowDeviceObject,
        string sourceRelativePath,
        string targetFolder,
        IProgress<string>? progress,
        CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            int restored = 0, failed = 0;
            // 섀도우 볼륨 경로: \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1\relative\path
            var sourcePath = shadowDeviceObject.TrimEnd('\\') + (sourceRelativePath.StartsWith('\\') ? "" : "\\") + sourceRelativePath;
            // A missing source folder returns (0, 0), the same as an empty folder, so callers
            // cannot tell the two apart.
            if (!Directory.Exists(sourcePath)) return (0, 0);

            foreach (var srcFile in Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                // Cancelling stops between files and returns the counts so far rather than
                // throwing.
                if (ct.IsCancellationRequested) break;
                try
                {
                    var rel = Path.GetRelativePath(sourcePath, srcFile);
                    var dest = Path.Combine(targetFolder, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    // Existing target files are replaced; any per-file error, such as a locked
                    // source, only counts as failed and the walk goes on.
                    File.Copy(srcFile, dest, overwrite: true);
                    restored++;
                    progress?.Report(rel);
                }
                catch { failed++; }
            }
            return (restored, failed);
        });
    }

    // 암호화된 파일 XOR 복호화 시도
    public XorDecryptResult TryXorDecrypt(string encryptedFile, string originalExt, string outputFile)
    {
        // 원본 확장자별 매직 바이트 찾기
        if (!FileMagics.TryGetValue(originalExt, out var magic) || magic.Length == 0)
            return new XorDecryptResult(false, 0, $"'{originalExt}' 형식의 매직 바이트를 알 수 없습니다.");

        byte[] fileHead;
        // Extensions without an entry use offset 0, so the signature is read from the first byte.
        var offset = MagicOffsets.GetValueOrDefault(originalExt);
        try
        {
            using var fs = File.OpenRead(encryptedFile);
            // Only bytes up to the end of the signature are read; for .mp4 that is 4 + 4 = 8
            // bytes.
            fileHead = new byte[offset + magic.Length];
            if (fs.Read(fileHead, 0, fileHead.Length) < fileHead.Length)
                return new XorDecryptResult(false, 0, "파일이 너무 작습니다.");
        }
        catch (Exception ex)
        {
            return new XorDecryptResult(false, 0, ex.Message);
        }

        // 1바이트 XOR 키 탐색 (0~255)
        for (int k = 0; k <= 255; k++)
        {
            // XOR with the key must turn the first head byte into the first signature byte, so at
            // most one k can pass: if that byte is 0x12 and the signature starts with 0x10, only
            // 0x02 does. Key 0 matches a file whose header is already intact, which then gets a
            // plain copy.
            var key = (byte)k;
            bool match = true;
            for (int i = 0; i < magic.Length; i++)
            {
                if ((fileHead[offset + i] ^ key) != magic[i]) { match = false; break; }
            }
            if (match)
            {
                // 전체 파일 복호화
                try
                {
                    // The whole file is XORed from its first byte, including any bytes before the
                    // signature offset, in 64 KB chunks so large files are never held in memory at
                    // once.
                    Directory.CreateDirectory(Path.GetDirectoryName(outputFile) ?? ".");
                    using var src = File.OpenRead(encryptedFile);
                    using var dst = File.Create(outputFile);
                    var buf = new byte[65536];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        for (int i = 0; i < n; i++) buf[i] ^= key;
                        dst.Write(buf, 0, n);
                    }
                    return new XorDecryptResult(true, key, $"복호화 성공! XOR 키: 0x{key:X2}");
                }
                catch (Exception ex)
                {
                    return new XorDecryptResult(false, key, ex.Message);
                }
            }
        }

        return new XorDecryptResult(false, 0,
            "1바이트 XOR로는 복호화 불가. 더 복잡한 암호화(AES/RSA 기반)가 사용된 랜섬웨어일 수 있습니다.\n" +
            "→ https://www.nomoreransom.org 에서 해당 랜섬웨어 전용 복호화 도구를 확인하세요.");
    }

    // 폴더 내 암호화 의심 파일 스캔
    public List<(string FilePath, string OriginalExt)> ScanForEncryptedFiles(string folder)
    {
        var result = new List<(string, string)>();
        try
        {
            // Folders that cannot be read are passed over, so the rest of the tree is still scanned.
            foreach (var f in Directory.EnumerateFiles(folder, "*", new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
            {
                // GetExtension gives only the last suffix, so report.docx.locked yields .locked,
                // and that suffix is what goes into the tuple.
                var ext = Path.GetExtension(f);
                if (KnownRansomwareExtensions.Contains(ext))
                    result.Add((f, ext));
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Signatures are looked up case-insensitively, and several extensions share one, so a match
    /// reveals the key but not which of those formats the file was.
    /// </summary>
    private static readonly Dictionary<string, byte[]> FileMagics = new(StringComparer.OrdinalIgnoreCase)
    {
        { ".jpg",  new byte[]{0xFF,0xD8,0xFF} },
        { ".jpeg", new byte[]{0xFF,0xD8,0xFF} },
        { ".png",  new byte[]{0x89,0x50,0x4E,0x47} },
        { ".gif",  new byte[]{0x47,0x49,0x46,0x38} },
        { ".pdf",  new byte[]{0x25,0x50,0x44,0x46} },
        { ".docx", new byte[]{0x50,0x4B,0x03,0x04} },
        { ".xlsx", new byte[]{0x50,0x4B,0x03,0x04} },
        { ".pptx", new byte[]{0x50,0x4B,0x03,0x04} },
        { ".doc",  new byte[]{0xD0,0xCF,0x11,0xE0} },
        { ".xls",  new byte[]{0xD0,0xCF,0x11,0xE0} },
        { ".zip",  new byte[]{0x50,0x4B,0x03,0x04} },
        { ".7z",   new byte[]{0x37,0x7A,0xBC,0xAF} },
        { ".rar",  new byte[]{0x52,0x61,0x72,0x21} },
        { ".mp3",  new byte[]{0x49,0x44,0x33} },
        { ".bmp",  new byte[]{0x42,0x4D} },
        { ".exe",  new byte[]{0x4D,0x5A} },
        { ".dll",  new byte[]{0x4D,0x5A} },
        { ".psd",  new byte[]{0x38,0x42,0x50,0x53} },
        { ".mp4",  new byte[]{0x66,0x74,0x79,0x70} },
    };

    /// <summary>
    /// Where a signature starts when not at the first byte: an MP4's "ftyp" follows the 4-byte size
    /// of its first box, which varies from file to file.
    /// </summary>
    private static readonly Dictionary<string, int> MagicOffsets = new(StringComparer.OrdinalIgnoreCase)
    {
        { ".mp4", 4 },
    };

    private static readonly HashSet<string> KnownRansomwareExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".locked", ".encrypted", ".crypt", ".crypt1", ".crypt2", ".crypted",
        ".cryp1", ".cryp2", ".enc", ".vault", ".vvv", ".ttt", ".micro",
        ".xxx", ".wncry", ".wcry", ".locky", ".zepto", ".aesir", ".odin",
        ".thor", ".xtbl", ".ctbl", ".crypz", ".ltbl", ".dharma", ".cobra",
        ".java", ".arrow", ".bip", ".combo", ".monro", ".adobe", ".rapid",
        ".stop", ".djvu", ".djvus", ".djvuu", ".udjvu", ".uudjvu", ".ransom",
        ".breaking_bad", ".cryptowall", ".cerber"
    };
}
