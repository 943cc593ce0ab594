/*
 * Copies a raw Windows physical disk into one image file and later checks such images. RunAsync
 * validates the job, opens the device and builds a header. WriteImageAsync then streams the disk
 * in 8 MiB chunks after a binary prefix and JSON header, hashing only the sector bytes with
 * SHA-256 into a ".integrity" sidecar. When encryption is on, the plain image goes to a ".raw"
 * temp file, which is encrypted into the final path and then deleted. VerifyImage hashes the data
 * after the header again and compares it with the sidecar.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using OmniBackup.Core.Logging;
using OmniBackup.Core.Storage;

namespace OmniBackup.Core.Backup;

/// <summary>
/// Serialized to JSON after the binary prefix; TotalBytes records the device length read at capture
/// time.
/// </summary>
public sealed class SectorImageHeader
{
    public string Magic { get; set; } = "OBKI";
    public int FormatVersion { get; set; } = 1;
    public string SourceDevice { get; set; } = string.Empty;
    public int SectorSize { get; set; }
    public long TotalBytes { get; set; }
    public bool Encrypted { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string MachineName { get; set; } = string.Empty;
}

[SupportedOSPlatform("windows")]
public sealed partial class SectorImageEngine : IBackupEngine
{
    private const string Magic = "OBKI";
    private const int FormatVersion = 1;
    /// <summary>
    /// Used both as the size of each read and as the FileStream buffer size; a 20 MiB disk is
    /// copied as 8, 8 and 4 MiB.
    /// </summary>
    private const int ChunkBytes = 8_388_608; // 8 MiB

    private readonly IAppLogger _logger;
    public SectorImageEngine(IAppLogger logger) => _logger = logger;

    public string EngineName => "OmniBackup.SectorImageEngine";
    public bool Supports(BackupType type) => type == BackupType.DiskImage;

    public async Task<BackupResult> RunAsync(BackupJob job, IProgress<BackupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var started = DateTimeOffset.UtcNow;
        // Only the first source is imaged; any further entries in Sources are not read.
        if (job.Sources.Count == 0)
            return new BackupResult { Status = BackupStatus.Failed, JobId = job.Id, ErrorMessage = "No physical drive selected." };

        var source = job.Sources[0];
        // Only raw device paths are accepted, so a drive letter or a folder fails here before the
        // disk is opened.
        if (!source.StartsWith("\\\\.\\PhysicalDrive", StringComparison.OrdinalIgnoreCase))
            return new BackupResult { Status = BackupStatus.Failed, JobId = job.Id, ErrorMessage = "Source must be a \\\\.\\PhysicalDriveN device path." };
        // Checked before the disk is read, so no unencrypted image is written for a job that must be encrypted.
        if (job.EncryptionEnabled && string.IsNullOrEmpty(job.RuntimePassword))
            return new BackupResult { Status = BackupStatus.Failed, JobId = job.Id, ErrorMessage = "Encryption enabled but no runtime password supplied." };

        Directory.CreateDirectory(job.DestinationPath);
        // The name is stamped to the second in local time; two runs of one job in the same second
        // get the same name, and the later run replaces the earlier file because the output is
        // opened with FileMode.Create.
        var stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
        var outPath = Path.Combine(job.DestinationPath, $"{Sanitize(job.Name)}_{stamp}.obki");

        // Any exception from opening the device through encrypting, cancellation included, is
        // logged and returned as a Failed result rather than thrown.
        try
        {
            using var device = DiskAccess.OpenRead(source);
            var totalBytes = DiskAccess.GetDiskLength(device);
            var sectorSize = DiskAccess.GetSectorSize(device);
            _logger.Info($"SectorImage: {source} → {outPath} ({totalBytes:N0} bytes, sector={sectorSize}).");

            var header = new SectorImageHeader
            {
                Magic = Magic,
                FormatVersion = FormatVersion,
                SourceDevice = source,
                SectorSize = sectorSize,
                TotalBytes = totalBytes,
                Encrypted = job.EncryptionEnabled,
                CreatedAt = DateTimeOffset.UtcNow,
                MachineName = Environment.MachineName,
            };

            return await WriteImageAsync(device, outPath, header, totalBytes, job, started, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error("Sector image capture failed.", ex);
            return new BackupResult { Status = BackupStatus.Failed, JobId = job.Id, ErrorMessage = ex.Message, Duration = DateTimeOffset.UtcNow - started };
        }
    }

    private async Task<BackupResult> WriteImageAsync(SafeFileHandle device, string outPath, SectorImageHeader header, long totalBytes, BackupJob job, DateTimeOffset started, IProgress<BackupProgress>? progress, CancellationToken ct)
    {
        // If encryption is on, write sector data to a temp file first, then encrypt.
        var workingPath = job.EncryptionEnabled ? outPath + ".raw" : outPath;

        long processed = 0;
        // Fed exactly the bytes written after the header, so the digest covers sector data only
        // and VerifyImage must skip the header before hashing.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        await using (var deviceStream = new FileStream(device, FileAccess.Read, bufferSize: ChunkBytes))
        await using (var outStream = new FileStream(workingPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: ChunkBytes))
        {
            // Write header
            var headerJson = JsonSerializer.Serialize(header);
            var headerBytes = Encoding.UTF8.GetBytes(headerJson);
            // 4-byte magic + 4-byte version + 4-byte length + header JSON
            outStream.Write(Encoding.ASCII.GetBytes(Magic));
            // BitConverter writes in the host's byte order; SkipHeader reads the length back at
            // offset 8 with the same converter.
            outStream.Write(BitConverter.GetBytes(FormatVersion));
            outStream.Write(BitConverter.GetBytes(headerBytes.Length));
            outStream.Write(headerBytes);

            // Copy sectors in chunks
            var buffer = new byte[ChunkBytes];
            while (processed < totalBytes)
            {
                ct.ThrowIfCancellationRequested();
                // Clamps the final read to the bytes still expected; the int cast cannot overflow
                // because the value is at most ChunkBytes.
                var toRead = (int)Math.Min(ChunkBytes, totalBytes - processed);
                var read = await deviceStream.ReadAsync(buffer.AsMemory(0, toRead), ct).ConfigureAwait(false);
                // A short device stops the copy early; the check after the loop fails the job.
                if (read <= 0) break;
                await outStream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                hash.AppendData(buffer, 0, read);
                processed += read;
                progress?.Report(new BackupProgress
                {
                    BytesProcessed = processed,
                    TotalBytes = totalBytes,
                    Stage = "Imaging",
                    CurrentFile = $"sector @ {processed / 1024.0 / 1024.0:F0} MB",
                });
            }
            if (processed < totalBytes)
                throw new IOException($"The device returned {processed:N0} of {totalBytes:N0} bytes; the image is incomplete.");
        }

        // Lowercase hex of the 32-byte digest, 64 characters; VerifyImage compares it ignoring
        // case.
        var finalHash = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        // Written beside the working file, so for an encrypted job it sits next to the .raw file
        // until it is moved below.
        File.WriteAllText(workingPath + ".integrity", finalHash);

        // Encrypt if requested
        if (job.EncryptionEnabled)
        {
            progress?.Report(new BackupProgress { Stage = "Encrypting", CurrentFile = Path.GetFileName(outPath), BytesProcessed = processed, TotalBytes = totalBytes });
            await using (var raw = new FileStream(workingPath, FileMode.Open, FileAccess.Read))
            await using (var encOut = new FileStream(outPath, FileMode.Create, FileAccess.Write))
            {
                // RuntimePassword is non-null here because RunAsync already rejected encrypted
                // jobs without one.
                Encryption.AesEncryptor.EncryptStream(raw, encOut, job.RuntimePassword!);
            }
            File.Delete(workingPath);
            // The sidecar keeps the hash of the unencrypted sector data, which is why VerifyImage
            // cannot check an encrypted file against it.
            File.Move(workingPath + ".integrity", outPath + ".integrity", overwrite: true);
        }

        _logger.Info($"SectorImage: complete, sha256={finalHash}");
        return new BackupResult
        {
            Status = BackupStatus.Succeeded,
            JobId = job.Id,
            SetId = Guid.NewGuid(),
            ArchivePath = outPath,
            BytesProcessed = processed,
            FilesProcessed = 1,
            Duration = DateTimeOffset.UtcNow - started,
        };
    }

    /// <summary>
    /// Returns false rather than throwing on any failure: missing sidecar, encrypted file, short
    /// header or I/O error. It returns true only when the SHA-256 of everything after the header
    /// equals the stored hash.
    /// </summary>
    public static bool VerifyImage(string archivePath)
    {
        try
        {
            // Read the integrity sidecar
            var sidecar = archivePath + ".integrity";
            if (!File.Exists(sidecar)) return false;
            var expectedHash = File.ReadAllText(sidecar).Trim();

            // Skip past the header
            if (IsEncrypted(archivePath)) return false; // Can't verify without decrypting
            using var fs = new FileStream(archivePath, FileMode.Open, FileAccess.Read);
            SkipHeader(fs);

            // Hash the sector data
            var actualHash = Hashing.Sha256Hasher.HashStream(fs);
            return actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // --- Helpers ---

    private static bool IsEncrypted(string archivePath)
    {
        try
        {
            using var fs = new FileStream(archivePath, FileMode.Open, FileAccess.Read);
            Span<byte> buf = stackalloc byte[4];
            if (fs.Read(buf) != 4) return false;
            // Looks for the ASCII bytes OBKE; an image from WriteImageAsync starts with OBKI, and
            // a file shorter than four bytes counts as not encrypted.
            return buf[0] == 'O' && buf[1] == 'B' && buf[2] == 'K' && buf[3] == 'E';
        }
        catch { return false; }
    }

    /// <summary>
    /// Leaves the stream at the first sector byte; ReadExactly throws on a file shorter than 12
    /// bytes, and VerifyImage turns that into false.
    /// </summary>
    private static void SkipHeader(FileStream fs)
    {
        // magic + version + header length
        var prefix = new byte[12];
        fs.ReadExactly(prefix);
        var headerLen = BitConverter.ToInt32(prefix, 8);
        fs.Seek(headerLen, SeekOrigin.Current);
    }

    private static string Sanitize(string name)
    {
        // On Windows, "Disk:C" becomes "Disk_C" because ':' is not allowed in file names.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
